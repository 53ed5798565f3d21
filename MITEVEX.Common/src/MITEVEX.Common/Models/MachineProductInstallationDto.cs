/*
 * One product installed on one machine: the package id and version, a release channel override id
 * beside the default channel id, the client global ids tied to it, the install time and an
 * optional report time.
 */
namespace MITEVEX.Common.Models;

public class MachineProductInstallationDto : ValueEquatable
{
    public Guid MachineId { get; set; }
    public int ProductId { get; set; }
    /// <summary>
    /// The override id is nullable, so a row can carry no override, while DefaultReleaseChannelId
    /// always holds a value.
    /// </summary>
    public int? ReleaseChannelOverrideId { get; set; }
    public int DefaultReleaseChannelId { get; set; }
    public Guid? PackageId { get; set; }
    public Version Version { get; set; }
    /// <summary>
    /// Starts as an empty array, so an object built with the parameterless constructor has a
    /// non-null list; the full constructor stores whatever it is given, null included.
    /// </summary>
    public IEnumerable<int> ClientGlobalIds { get; set; } = Array.Empty<int>();
    public DateTime InstalledUtc { get; set; }
    public DateTime? ReportedUtc { get; set; }

    public MachineProductInstallationDto()
    {
    }

    public MachineProductInstallationDto(Guid machineId, int productId, int? releaseChannelOverrideId, int defaultReleaseChannelId, Guid? packageId, Version version, IEnumerable<int> clientGlobalIds, DateTime installedUtc, DateTime? reportedUtc)
    {
        MachineId = machineId;
        ProductId = productId;
        ReleaseChannelOverrideId = releaseChannelOverrideId;
        DefaultReleaseChannelId = defaultReleaseChannelId;
        PackageId = packageId;
        Version = version;
        ClientGlobalIds = clientGlobalIds;
        InstalledUtc = installedUtc;
        ReportedUtc = reportedUtc;
    }

    protected override IEnumerable<object> GetPropertyValues()
    {
        return [MachineId, ProductId, ReleaseChannelOverrideId, DefaultReleaseChannelId, PackageId, Version, ClientGlobalIds, InstalledUtc, ReportedUtc];
    }
}
