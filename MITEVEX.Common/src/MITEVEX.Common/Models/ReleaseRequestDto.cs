namespace MITEVEX.Common.Models;

/// <summary>
/// Request to create a release for a product version to an existing release channel
/// </summary>
public class ReleaseRequestDto : ValueEquatable
{
	public required Guid PackageId { get; set; }

	public required int ReleaseChannelId { get; set; }

	/// <summary>
	/// Required only means it must be assigned; null is still allowed.
	/// </summary>
	public required DateTime? ReleaseDateTimeUtc { get; set; }

	public required string Description { get; set; }

	/// <summary>
	/// A null ReleaseDateTimeUtc is yielded as null.
	/// </summary>
	protected override IEnumerable<object>? GetPropertyValues()
	{
		yield return PackageId!;
		yield return ReleaseChannelId!;
		yield return ReleaseDateTimeUtc!;
		yield return Description!;
	}
}
