namespace MITEVEX.Common.Models;

/// <summary>
/// A product release channel.
/// </summary>
public class ReleaseChannelDto : ValueEquatable
{
	/// <summary>
	/// Leaves ReleaseChannelId at 0 and Name and Description null.
	/// </summary>
	public ReleaseChannelDto() { }

	public ReleaseChannelDto(int releaseChannelId, string name, string description)
	{
		ReleaseChannelId = releaseChannelId;
		Name = name;
		Description = description;
	}

	/// <summary>
	/// The release channel global id
	/// </summary>
	public int ReleaseChannelId { get; set; }

	/// <summary>
	/// The release channel name
	/// </summary>
	public string? Name { get; set; }

	/// <summary>
	/// The description of the release channel
	/// </summary>
	public string? Description { get; set; }

	/// <summary>
	/// ReleaseChannelId is an int, so its ! does nothing. Name and Description may be yielded as
	/// null.
	/// </summary>
	protected override IEnumerable<object>? GetPropertyValues()
	{
		yield return ReleaseChannelId!;
		yield return Name!;
		yield return Description!;
	}
}
