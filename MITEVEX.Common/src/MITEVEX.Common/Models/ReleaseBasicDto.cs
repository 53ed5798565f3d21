using MITEVEX.Common.Models.Extensions;

namespace MITEVEX.Common.Models;

/// <summary>
/// A release for a specific Product and version
/// </summary>
public class ReleaseBasicDto : ValueEquatable
{
	/// <summary>
	/// Provides business display name of Product resource.
	/// </summary>
	public required string ProductName { get; set; }

	/// <summary>
	/// Provides the release version that is released.
	/// </summary>
	public required Version Version { get; set; }

	/// <summary>
	/// Provides the business display name of Release Channel resource.
	/// </summary>
	public required string ReleaseChannelName { get; set; }

	/// <summary>
	/// For released versions, the default time for possible new installs or upgrades for all nodes and environments Date Time
	/// Stamp provided in UTC.
	/// </summary>
	public required DateTime ReleasedUtc { get; set; }

	/// <summary>
	/// ToBasic fills this from ProductVersionReleaseDto. ReleasedUtc is its ReleaseDateTimeUtc, and
	/// the two names are copied strings, not ids, so a later rename is not reflected here.
	/// </summary>
	protected override IEnumerable<object?>? GetPropertyValues()
	{
		yield return ProductName;
		yield return Version;
		yield return ReleaseChannelName;
		yield return ReleasedUtc;
	}
}
