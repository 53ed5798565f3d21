// Stand-in for MITEVEX, the central server: its catalogue (data/mitevex.json and the package folders under
// data/packages, zipped into .aip files with their CRC32) and what it keeps (registrations, connection codes,
// child machine ids and every upload), saved to state.json in its state folder after each change.
using System.IO.Compression;
using System.IO.Hashing;
using System.Security.Cryptography;
using System.Text.Json;
using MITEVEX.Common.Models;
using MITEVEX.Common.Models.Licensing;

namespace Mitevex;

/// <summary>What data/mitevex.json holds.</summary>
public class MitevexCatalogue
{
    public string SigningKey { get; set; } = "";
    public int ConnectionCodeLifetimeMinutes { get; set; } = 60;
    public List<RegistrationCodeEntry> RegistrationCodes { get; set; } = [];
    public List<ProductDto> Products { get; set; } = [];
    public List<VersionEntry> Versions { get; set; } = [];
}

public class RegistrationCodeEntry
{
    public int Code { get; set; }
    public EntityDto Entity { get; set; } = new();
}

public class VersionEntry
{
    public int ProductId { get; set; }
    public Version Version { get; set; } = new(1, 0);
    public Guid PackageId { get; set; }
    /// <summary>Folder under data/packages that is zipped into the .aip file.</summary>
    public string? Package { get; set; }
    public string? Description { get; set; }
    public DateTime ReleaseDateTimeUtc { get; set; }
    /// <summary>The product whose licence validates this one; with a map and no licence granted, the product is unlicensed.</summary>
    public LicenseValidationMapDto? LicenseValidationMap { get; set; }
}

public record Registration(Guid MachineId, int RegistrationCode, EntityDto Entity, string MachineSecret, DateTime RegisteredUtc);

public record ConnectionCode(int Code, Guid MachineId, DateTime ExpirationUtc, NetworkConfigurationDto NetworkConfiguration);

/// <summary>Everything the stand-in keeps; served as is by GET mitevex/v1/Received.</summary>
public class MitevexState
{
    public Dictionary<Guid, Registration> Registrations { get; set; } = [];
    public Dictionary<int, ConnectionCode> ConnectionCodes { get; set; } = [];
    public Dictionary<Guid, MachineInformationDto> ChildMachines { get; set; } = [];
    public Dictionary<Guid, MachineInformationDto> MachineInformation { get; set; } = [];
    public Dictionary<Guid, DateTime?> MachineSyncTimes { get; set; } = [];
    public List<MachineProductInstallationHistoryDto> InstallationHistory { get; set; } = [];
    public List<ProductApplicationDataDto> ApplicationData { get; set; } = [];
    public List<string> Logs { get; set; } = [];
}

public class MitevexStore
{
    public const string Issuer = "MITEVEX";
    public const string Audience = "CYRETIX";
    public const string MachineIdClaim = "MachineId";

    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web) { WriteIndented = true, ReadCommentHandling = JsonCommentHandling.Skip };
    private readonly string _stateFile;
    private readonly Dictionary<Guid, (InstallPackageInformationDto Info, string FilePath)> _packages = [];

    public readonly MitevexCatalogue Catalogue;
    public readonly MitevexState State;
    public readonly string LogsDir;
    public readonly List<ProductVersionDto> ProductVersions = [];

    public MitevexStore(IConfiguration config)
    {
        var dataDir = config["Mitevex:DataDir"] ?? Path.Combine(AppContext.BaseDirectory, "data");
        var stateDir = config["Mitevex:StateDir"] ?? Path.Combine(Path.GetTempPath(), "mitevex-standin");
        Catalogue = JsonSerializer.Deserialize<MitevexCatalogue>(File.ReadAllText(Path.Combine(dataDir, "mitevex.json")), _json)!;

        _stateFile = Path.Combine(stateDir, "state.json");
        LogsDir = Path.Combine(stateDir, "logs");
        Directory.CreateDirectory(LogsDir);
        State = File.Exists(_stateFile) ? JsonSerializer.Deserialize<MitevexState>(File.ReadAllText(_stateFile), _json)! : new();

        var packagesDir = Path.Combine(stateDir, "packages");
        Directory.CreateDirectory(packagesDir);
        foreach (var entry in Catalogue.Versions)
        {
            var product = Catalogue.Products.Single(p => p.ProductId == entry.ProductId);
            InstallPackageInformationDto? info = null;
            if (entry.Package != null)
            {
                // Build the .aip: a zip of the package folder (procedure.json at its root plus the payload)
                var filePath = Path.Combine(packagesDir, $"{entry.Package}.aip");
                File.Delete(filePath);
                ZipFile.CreateFromDirectory(Path.Combine(dataDir, "packages", entry.Package), filePath);
                var crc32 = Crc32.Hash(File.ReadAllBytes(filePath));
                info = new InstallPackageInformationDto(entry.PackageId, product, $"{product.Name} {entry.Version}",
                    entry.Description ?? product.Description, entry.Version, null, entry.ReleaseDateTimeUtc, crc32);
                _packages[entry.PackageId] = (info, filePath);
            }
            // The licence server grants nothing: no licences, no rules, no extensions (only the catalogue's validation maps)
            ProductVersions.Add(new ProductVersionDto(product, info, entry.ReleaseDateTimeUtc, licenseValidationMap: entry.LicenseValidationMap));
        }
    }

    /// <summary>A copy of the package information with the local path of its .aip file, or null if unknown.</summary>
    public InstallPackageInformationDto? GetPackage(Guid packageId)
    {
        if (!_packages.TryGetValue(packageId, out var package))
            return null;
        var info = package.Info;
        return new InstallPackageInformationDto(info.PackageId, info.Product, info.Name, info.Description, info.Version, package.FilePath, info.CreateDateTimeUtc, info.Crc32Hash);
    }

    /// <summary>Runs a change of the state under a lock and saves it.</summary>
    public T Change<T>(Func<MitevexState, T> change)
    {
        lock (State)
        {
            var result = change(State);
            File.WriteAllText(_stateFile, JsonSerializer.Serialize(State, _json));
            return result;
        }
    }

    public void Change(Action<MitevexState> change) => Change(state => { change(state); return true; });

    public T Read<T>(Func<MitevexState, T> read)
    {
        lock (State)
            return read(State);
    }

    public string Snapshot() => Read(state => JsonSerializer.Serialize(state, _json));

    public static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    public static int NewConnectionCode(MitevexState state)
    {
        int code;
        do code = RandomNumberGenerator.GetInt32(100000, 1000000);
        while (state.ConnectionCodes.ContainsKey(code));
        return code;
    }
}
