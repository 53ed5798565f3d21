namespace MITEVEX.Common.Models;

/// <summary>
/// reports the values to be used with application customization for the application associated with authenticated session
/// </summary>
public class ProductApplicationDataDto : ValueEquatable
{
	/// <summary>
	/// AppData is declared non-nullable but stays null until it is set. MachineId stays null and
	/// ProductId stays 0.
	/// </summary>
	public ProductApplicationDataDto() { }

	public ProductApplicationDataDto(Guid? machineId, int productId, DateTime reportDateTimeUtc, string appData)
	{
		MachineId = machineId;
		ProductId = productId;
		ReportDateTimeUtc = reportDateTimeUtc;
		AppData = appData;
	}

	/// <summary>
	/// the guid for the target machine to be managed
	/// </summary>
	public Guid? MachineId { get; set; }
	/// <summary>
	/// the product being to be managed
	/// </summary>
	public int ProductId { get; set; }
	/// <summary>
	/// the <see cref="DateTime"/> that this product's application data was updated in the default timezone on the client
	/// </summary>
	public DateTime ReportDateTimeUtc { get; set; }
	/// <summary>
	/// the application data
	/// </summary>
	public string AppData { get; set; }

	/// <summary>
	/// A null MachineId or AppData is yielded as null. ProductId and ReportDateTimeUtc are value
	/// types and are boxed, so their ! does nothing.
	/// </summary>
	protected override IEnumerable<object> GetPropertyValues()
	{
		yield return MachineId!;
		yield return ProductId!;
		yield return ReportDateTimeUtc!;
		yield return AppData!;
	}
}
