using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using MITEVEX.Common.Data;
using Braretec.Common.Logging;
using Braretec.Logging.Windows;
using MITEVEX.Common.Enums;
using MITEVEX.Common.Extensions;
using MITEVEX.Common.Http;
using MITEVEX.Common.Http.Middleware;
using MITEVEX.Common.Models;
using CYRETIX.Common;
using CYRETIX.Common.Extensions;
using CYRETIX.Common.Ipc;
using CYRETIX.Common.Ipc.Interfaces;
using CYRETIX.Common.Services;
using CYRETIX.Service.Authentication;
using CYRETIX.Service.Configuration;
using CYRETIX.Service.Data;
using CYRETIX.Service.Data.Interfaces;
using CYRETIX.Service.Data.Key;
using CYRETIX.Service.Http;
using Asp.Versioning;
using Destructurama;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Serilog;
using Serilog.Events;
using CYRETIX.Common.Data;
using CYRETIX.Interop;
using CYRETIX.Interop.Interfaces;

namespace CYRETIX.Service;

internal class CyretixService : BackgroundService
{
    private readonly IHostApplicationLifetime _lifetime;

    public CyretixService(IHostApplicationLifetime lifetime)
    {
        _lifetime = lifetime;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Gives the IHost's StartAsync (awaiting this method) time to return.
        // Allows the StartAsync method to return, which will indicate that the app has started.
        await Task.Yield();

        // Configure Serilog (logging) for use during application startup.
        Log.Logger = new LoggerConfiguration()
            .Enrich.WithBraretecContext("Obsafen Software Management Service")
            .Enrich.FromGlobalLogContext()
            .Enrich.FromLogContext()
            .WriteTo.CyretixSink("cyretix_", LogEventLevel.Verbose)
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateBootstrapLogger();

        try
        {
            Log.Information("The application has started.");

            // Create the WebApplication builder. This automatically adds many services to the service provider.
            // This also registers providers for Microsoft.Extensions.Configuration (configuration).
            string[] args = Environment.GetCommandLineArgs();
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);

            // Add additional JSON files to the default configuration provider.
            // Later configuration providers override settings registered by former providers.
            builder.Configuration
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: false)
                .AddJsonFile("appsettings.development.json", optional: true)
                .AddEnvironmentVariables(); // as the default builder orders them: the machine's variables (Http__MitevexUrl, ...) win over the files

            // Add resources that can be cancelled when the host is requesting the app to shut off.
            builder.Services.AddSingleton(_ => CancellationTokenSource.CreateLinkedTokenSource(ct));

            // Add the Application Configuration to the service collection.
            builder.Services.AddSingleton(services =>
                AppConfig.From(builder.Configuration, null));

            // Configure Serilog (logging) to finish setting up when the application is built.
            builder.Services.AddSerilog((services, logger) => logger
                .ReadFrom.Configuration(builder.Configuration)
                .Enrich.WithBraretecContext("Obsafen Software Management Service")
                .Enrich.FromGlobalLogContext()
                .Enrich.FromLogContext()
                .WriteTo.CyretixSink("cyretix_",
                    builder.Configuration)
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .Destructure.ByTransforming<Uri>(uri =>
                    uri.ToString())
                .Destructure.ByTransforming<MitevexStatusCode>(status =>
                    status.ToLogString())
            );

            // Add the JWT bearer authentication scheme with an CYRETIX-defined configuration class. At the
            // startup of the application.
            builder.Services.AddAuthentication("Bearer")
                .AddJwtBearer();
            builder.Services.ConfigureOptions<ConfigureJwtBearerOptions>();

            // Register the database context so it can be injected into the repository and the migrator.
            builder.Services.AddDbContext<CyretixDbContext>((services, options) =>
                {
                    AppConfig config = services.GetRequiredService<AppConfig>();
                    options.UseSqlite(
                        GetCyretixConnectionString(config.ConnectionStrings.CyretixDatabaseTemplate,
                            DatabaseKeyProvider.GetLatestKey()));
                },
                contextLifetime: ServiceLifetime.Scoped,
                optionsLifetime: ServiceLifetime.Scoped);

            // Add CYRETIX-defined services.
            builder.Services.AddSingleton<ICyretixRepository, CyretixRepository>();
            builder.Services.AddSingleton<MachineInfoProvider>();
            builder.Services.AddSingleton<CyretixManager>();
            builder.Services.AddSingleton<MitevexEndpointManager>(services =>
            {
                AppConfig config = services.GetRequiredService<AppConfig>();
                ICyretixRepository repository = services.GetRequiredService<ICyretixRepository>();
                return new MitevexEndpointManager(config.Http.MitevexUrl, repository.CyretixParentUrl);
            });
            builder.Services.AddSingleton<ICyretixMitevexRequests, CyretixMitevexRequestService>();

            // Add MITEVEX-defined services.
            builder.Services.AddSingleton<MitevexRequestIdMiddleware>();
            builder.Services.AddSingleton<MitevexMachineIdMiddleware>();

            // Add controller services.
            builder.Services.AddControllers(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true); // the DTOs' non-nullable members may be null or empty (e.g. hardware information)

            // Set up API versioning.
            // Add a configuration action so that the API version is hard-coded and the request will not fail.
            builder.Services.AddApiVersioning(options =>
            {
                options.ReportApiVersions = true;
                options.AssumeDefaultVersionWhenUnspecified = true;
                options.DefaultApiVersion = new ApiVersion(1, 0);
            });

            // Add CYRETIX client-requests services.
            builder.Services.AddTransient<RequestManager>();

            // Add caching services.
            builder.Services.AddSingleton<CacheManager>();

            // Add inter-process communications (IPC) services.
            builder.Services.AddSingleton<IIpcController<InstallRequestDto, InstallProgressDto>>(provider =>
                new IpcController<InstallRequestDto, InstallProgressDto>("CyretixInstallationIpc"));
            builder.Services.AddSingleton<IIpcController<InstallRequestDto, UiShutdownDetailsDto>>(provider =>
                new IpcController<InstallRequestDto, UiShutdownDetailsDto>("CyretixShutdownIpc"));

            // Add application environment services.
            builder.Services.AddSingleton(new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                WriteIndented = true
            });
            builder.Services.AddSingleton<ExecutableService>();

            // Add application management services.
            // The WorkerService is a hosted service, which means it is automatically started when the application starts.
            builder.Services.AddHostedService<WorkerService>();

            // Build the application.
            Log.Information("The application is being built...");
            WebApplication app = builder.Build();

            // Save the current configuration for later.
            AppConfig config = app.Services.GetRequiredService<AppConfig>();

            // Ensure that CYRETIX required directories are created.
            Directory.CreateDirectory(CyretixConstants.AppData.Data.Directory);
            Directory.CreateDirectory(CyretixConstants.AppData.InstallPackages.Directory);
            Directory.CreateDirectory(CyretixConstants.AppData.Logs.Upload.Directory);

            // Ensure that WMI is available. If not, we cannot access the database, and we should shutdown the application.
            bool isWmiAvailable = await EnsureWmiAvailableAsync(config.Wmi.Interval, config.Wmi.GiveUpAfter, ct);
            if (!isWmiAvailable)
            {
                Log.Fatal("The WMI is not available. CYRETIX cannot access the database without WMI information.");
                _lifetime.StopApplication();
                return;
            }

            // Initialize the key that is used for the database connection.
            DatabaseKey.Initialize();

            // Attempt to access the database. If the key does not work, attempt to create a new database.
            Log.Information("Ensuring the database is accessible using the latest version of the key...");
            using (IServiceScope scope = app.Services.CreateScope())
            {
                // This key may be null if the database file or key was deleted incompletely.
                if (!DatabaseKey.EnsureLatestKey(key => GetCyretixConnectionString(config.ConnectionStrings.CyretixDatabaseTemplate, key)))
                {
                    // Querying the database can fail if no key can be used to open the database.
                    // Release local handles to the database and delete it to attempt a connection using a new key.

                    // Release unused object allocations.
                    GC.Collect();

                    // Wait for those allocations to be released with finalizers.
                    GC.WaitForPendingFinalizers();

                    // Move (rename) the corrupt database to an unused file path to avoid deleting it permanently.
                    // CYRETIX may have been ran on the wrong version of Windows. Don't delete the database file permanently.
                    string cyretixDb = CyretixConstants.AppData.Data.DatabasePath;
                    string corruptCyretixDb = Path.ChangeExtension(cyretixDb,
                        ".corrupt" + Path.GetExtension(cyretixDb)).EnsureUnusedFilePath();
                    File.Move(cyretixDb, corruptCyretixDb);

                    // Report the attempt to recover the database file.
                    try
                    {
                        // Perform a sanity check on the new database file.
                        CyretixDbContext dataContext = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();
                        dataContext.Database.OpenConnection();
                        Log.Warning("The database was corrupt, but a new one was created. " +
                                    "The user will need to configure CYRETIX again.");
                    }
                    catch
                    {
                        // Reverse the file replacement because the machine may be running the wrong version of Windows.
                        File.Move(corruptCyretixDb, cyretixDb, overwrite: true);
                        throw; // Report the exception to the parent message loop.
                    }
                }

                // Create the database context for later.
                Log.Information("Ensuring that the database schema is updated to the latest version...");
                CyretixDbContext db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();
                try
                {
                    // Update the database's schema if necessary.
                    db.Database.OpenConnection();
                    Assembly assembly = Assembly.GetExecutingAssembly();
                    const string preUpdateFormat = "CYRETIX.Service.Data.Schema_Scripts.Update_{Version}.sqlite";
                    SchemaUpdater.UpdateSchema(db, assembly, preUpdateFormat,
                        () =>
                        {
                            const string versionQuery = @"
          SELECT DatabaseSchemaVersion
          FROM Schema
          WHERE Id = 0;
        ";
                            return db.Database.SqlQueryRaw<int>(versionQuery).ToArray()[0];
                        },
                        schemaVersion => db.Database.ExecuteSqlRaw(@"
          INSERT OR REPLACE INTO Schema (Id, DatabaseSchemaVersion)
          VALUES (0, {0});
        ", schemaVersion));

                    // Use write-ahead logging, as EF Core does for the databases it creates, so that a reader does not make the
                    // commit of a single-statement save (its RETURNING statement) fail at once with "database is locked".
                    db.Database.ExecuteSqlRaw("PRAGMA journal_mode = 'wal';");

                    // No longer use a database connection from this context.
                    scope.Dispose();

                    // Resolve and cache service container objects earlier.
                    ICyretixRepository repository = app.Services.GetRequiredService<ICyretixRepository>();

                    // If the machine ID determined by CYRETIX's database already exists, push the machine ID early.
                    // This way the ID will be accurate in final log statements before application shutdown.
                    // Always use uppercase for GUIDs in the database and on HTTP requests so Guid.Equals will work.
                    if (repository.MachineId.HasValue)
                    {
                        GlobalLogContext.PushProperty("CyretixMachineId", repository.MachineId.Value);
                        Log.Information("This CYRETIX instance/session is using machine ID {CyretixMachineId}.",
                            repository.MachineId.Value);
                    }

                    // Reset the shared machine ID created early in the accessor just in case the database was reset or not given to us yet.
                    ICyretixMitevexRequests cyretixHttp = app.Services.GetRequiredService<ICyretixMitevexRequests>();
                    if (repository.IsInitialized)
                    {
                        cyretixHttp.MachineId = repository.MachineId.Value;
                    }

                    // Store the machine secret so that other CYRETIX instances that sign in later can still sign MITEVEX HTTP calls.
                    // Only reset the value if it exists in the database so we do not lose the current secret.
                    if (!string.IsNullOrWhiteSpace(repository.MachineSecret))
                    {
                        JwtSigningKeyProvider.MitevexSigningKey = repository.MachineSecret;
                    }
                    
                    // Log the assembly version of CYRETIX to help the technical team identify what has been hosted.
                    Version? version = VersionHelper.GetAssemblyVersion<Program>();
                    if (version is not null)
                    {
                        Log.Information("Storing CYRETIX installed version in the database. AssemblyVersion: {AssemblyVersion}",
                            version);
                        CyretixManager manager = app.Services.GetRequiredService<CyretixManager>();
                        manager.SetLocalVersion(1, version);
                    }

                    // Set up the firewall rule to allow access to the CYRETIX API.
                    Log.Information("Ensuring the firewall allows incoming connections from CYRETIX clients...");
                    ushort port = CyretixEnvironment.Hosting.TcpPort;
                    Task.Run(() =>
                    {
                        FirewallManager.SetFirewallRulePort(port);
                    }, ct);

                    // Add middleware to authenticate and authorize HTTP requests.
                    // Do the above before the call to app.Run() is made.
                    app.UseAuthentication();
                    app.UseAuthorization();

                    // Register MITEVEX request ID middleware to populate requests with Request ID context logging.
                    app.UseMiddleware<MitevexRequestIdMiddleware>();
                    app.UseMiddleware<MitevexMachineIdMiddleware>();

                    // Use Microsoft endpoint execution middleware to execute endpoints attached by the routing middleware.
                    app.MapControllers();

                    // Hook the URL segments to [controller]/[action]/ as needed.
                    string url = config.Http.CyretixHostUrlTemplate.Replace("[PORT]", port.ToString());
                    app.Urls.Add(url);

                    // Check to see if the user is debugging the app but still wants to see the console output.
                    // This will allow debug output to be halted and inspected (like with lib), instead of moving
                    // the process into a different Windows session.
                    bool unitTesting = args.Contains("--unittest=true");
                    if (Environment.UserInteractive || unitTesting)
                    {
                        // Start the host because we will be blocking on the input stream.
                        await app.StartAsync(ct);

                        // Block on the input stream.
                        Log.Information(
                            "The application is listening for requests on port {Port}. Press Enter to exit.", port);
                        Console.ReadLine();

                        // Stop the host since we have stopped blocking.
                        await app.StopAsync(ct);
                    }

                    // Run the application as a Windows service.
                    else
                    {
                        // Keep the host running until the cancellation token is signalled.
                        Log.Information("The application is listening for requests on port {Port}.", port);
                        await app.RunAsync(ct);
                    }
                    
                    Log.Information("The application has stopped listening.");
                }
                finally
                {
                    db?.Dispose();
                }
            }
            
        }
        finally
        {
            // Ensure that all logs are written to their sinks (flushed).
            Log.Information("The application has closed.");
            Log.CloseAndFlush();
            _lifetime.StopApplication();
        }
       
    }

    /// <summary>
    ///     Generates a connection string for accessing the CYRETIX database, specifically configured with the
    ///     path to the database and a provided encryption key. This string is used to establish connections
    ///     to the SQLite database holding application-specific settings and data.
    /// </summary>
    /// <param name="template">
    ///     A string template that contains placeholders such as [PATH] and [KEY],
    ///     which are replaced with actual database path and encryption key respectively to form
    ///     the final connection string.
    /// </param>
    /// <param name="key">
    ///     The encryption key required to access the database. This key should be
    ///     managed securely and not hard-coded into the source code.
    /// </param>
    /// <returns>
    ///     A complete connection string ready to be used for initializing a connection
    ///     to the CYRETIX SQLite database.
    /// </returns>
    private static string GetCyretixConnectionString(string template, string key) =>
        template.Replace("[PATH]", CyretixConstants.AppData.Data.DatabasePath)
            .Replace("[KEY]", key);

    /// <summary>
    ///     Continuously verifies the availability of WMI by attempting connections at regular intervals until successful
    ///     or a timeout is reached.
    /// </summary>
    /// <param name="interval">The interval between retry attempts.</param>
    /// <param name="timeout">The maximum duration to attempt connections before timing out.</param>
    /// <returns>Returns <c>true</c> if WMI becomes available within the timeout; otherwise, <c>false</c>.</returns>
    private static async Task<bool> EnsureWmiAvailableAsync(TimeSpan interval, TimeSpan timeout,
        CancellationToken ct)
    {
        Log.Information("Ensuring the WMI is available... {@Interval} {@Timeout}", interval, timeout);
        
        // Make an initial attempt immediately and track the attempt count and the next attempt timestamp.
        DateTime nextAttemptTime = DateTime.Now;
        int attemptNumber = 0;

        // Build a cancellation source linked to the app-wide cancellation token. The source will cancel around the timeout.
        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        
        // Handling WMI queries synchronously until successful should be acceptable because WMI services are limited,
        // and CYRETIX cannot use the database without the WMI providing the value of its database encryption key.
        while (!cts.IsCancellationRequested)  // Until the timeout happens or CYRETIX is shutting off.
        {
            try // To test WMI availability for this iteration.
            {
                attemptNumber++;
                HardwareInfoProvider.WMI.EnsureAvailable();
                Log.Information("The WMI is available. {Attempts}", attemptNumber);
                return true;
            }
            catch (Exception ex)
            {
                if (ex is not (TaskCanceledException or OperationCanceledException))
                    Log.Warning(ex, "An error occurred while checking WMI availability. {AttemptNumber}",
                        attemptNumber);
            }
            
            // Calculate the time until the next attempt to occur.
            nextAttemptTime += interval;
            TimeSpan timeUntilAttempt = nextAttemptTime - DateTime.Now; 
            
            // If the time has not exceeded the next scheduled attempt...
            if (timeUntilAttempt > TimeSpan.Zero) // ... schedule the next attempt.
            {
                try { await Task.Delay(timeUntilAttempt, cts.Token); } // Until the WMI is available or it's CYRETIX's turn.
                catch (TaskCanceledException) { }
            }
        }
        Log.Error("The WMI is not available. {Attempts}", attemptNumber);
        return false;
    }
}
