// Example Obsafen application: uses the CYRETIX service on this machine through CYRETIX.Interop.
// Usage: dotnet run --project examples/ObsafenApplicationExample -- [productId] [installedVersion]
// (defaults: 1001, the DemoApp product of the MITEVEX stand-in, and 1.0.0.0)
using CYRETIX.Interop.Extensions;
using CYRETIX.Interop.Http.Options;
using CYRETIX.Interop.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Common.Extensions;

var productId = args.Length > 0 ? int.Parse(args[0]) : 1001;
var installedVersion = args.Length > 1 ? Version.Parse(args[1]) : new Version(1, 0, 0, 0);

// Register the CYRETIX services for this product (role ObsafenApplication) and get the request service
using var provider = new ServiceCollection().AddCyretixServices(productId).BuildServiceProvider();
var cyretix = provider.GetRequiredService<ICyretixRequests>();
Console.WriteLine($"Product {productId}, CYRETIX at {cyretix.Hostname}:{cyretix.TcpPort}");

// Is the service there? Poll for a short while
var (cyretixVersion, aliveStatus) = await cyretix.IsCyretixAliveAsync(new PollingOptions
{
    RequestInterval = TimeSpan.FromSeconds(2),
    GiveUpAfter = TimeSpan.FromSeconds(10)
});
Console.WriteLine($"IsCyretixAlive: {aliveStatus.ToLogString()}, CYRETIX version {cyretixVersion}");
if (!aliveStatus.IsSuccessStatusCode())
    return 1;

// Report the version installed here, then ask for the latest one
var reportStatus = await cyretix.ReportInstalledVersionAsync(installedVersion);
Console.WriteLine($"ReportInstalledVersion {installedVersion}: {reportStatus.ToLogString()}");

var (latestVersion, latestStatus) = await cyretix.GetLatestVersionAsync();
Console.WriteLine($"GetLatestVersion: {latestStatus.ToLogString()}, latest {latestVersion?.ToString() ?? "-"}"
    + (latestVersion > installedVersion ? " (an update is available)" : ""));

// Store this application's data and read it back
var applicationData = $"{{\"lastStart\":\"{DateTime.UtcNow:O}\",\"user\":\"{Environment.UserName}\"}}";
var setStatus = await cyretix.SetProductApplicationData(applicationData);
Console.WriteLine($"SetProductApplicationData: {setStatus.ToLogString()}");

var (storedData, getStatus) = await cyretix.GetCurrentProductApplicationData();
Console.WriteLine($"GetCurrentProductApplicationData: {getStatus.ToLogString()}, data {storedData ?? "-"}");

// Licences and their expiry
var (licenses, licenseStatus) = await cyretix.GetProductLicenses();
Console.WriteLine($"GetProductLicenses: {licenseStatus.ToLogString()}, {licenses?.Count() ?? 0} licence(s)");
foreach (var license in licenses ?? [])
    Console.WriteLine($"  {license.ProductName} for {license.EntityName}: plan {license.SupportPlanName ?? "-"} until {license.SupportPlanExpiration?.ToString("u") ?? "-"}");

var (expiration, expirationStatus) = await cyretix.GetLicenseExpirationTime();
var expiry = expiration switch
{
    null => "-",
    { SupportPlanExpiration: null, ExtensionExpiration: null } => "perpetual",
    { SupportPlanExpiration: var plan } when plan == DateTime.MinValue => "unlicensed",
    _ => $"support plan until {expiration.SupportPlanExpiration:u}, extension until {expiration.ExtensionExpiration?.ToString("u") ?? "-"}"
};
Console.WriteLine($"GetLicenseExpirationTime: {expirationStatus.ToLogString()}, {expiry}");
return 0;
