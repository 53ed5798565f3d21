using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Serilog;
using Serilog.Context;

namespace MITEVEX.Common.Data;

public static class SchemaUpdater
{
    /// <summary>
    /// Updates the database schema to the latest version available in the provided assembly.
    /// </summary>
    /// <param name="context">The database context to update.</param>
    /// <param name="schemaAssembly">The assembly containing the schema update scripts.</param>
    /// <param name="scriptNameTemplate">The template for the schema update script names. Seed script is version 0.</param>
    /// <param name="querySchemaVersion">A function to query the schema version from the database.</param>
    /// <param name="updateSchemaVersion">A function to update the schema version in the database.</param>
    /// <remarks>
    ///     The schema version is considered up to date if no script exists for the version after the current one.
    /// </remarks>
    public static void UpdateSchema(this DbContext context,
        Assembly schemaAssembly,
        string scriptNameTemplate,
        Func<int> querySchemaVersion,
        Action<int> updateSchemaVersion)
    {
        // Tags every log line from this run with one shared id, so a single update can be traced.
        using var _ = LogContext.PushProperty("RequestId", Guid.NewGuid());
        try
        {
            Log.Verbose("UpdateSchema was called in behalf of Assembly: {Assembly}. ScriptNameTemplate: {ScriptNameTemplate}",
                schemaAssembly.FullName,
                scriptNameTemplate);

            // Opened explicitly so the version query, scripts and transaction all run on one
            // connection that stays open between calls.
            context.Database.OpenConnection();

            Log.Verbose("Successfully connected to the database.");

            var scriptVersion = 0;

            try
            {
                var currentVersion = querySchemaVersion();
                Log.Verbose("The database schema is on version {Version}.", currentVersion);
                // A failed query leaves the start at 0, so the seed script and every later one are
                // applied.
                scriptVersion = currentVersion + 1;
            }
            catch (Exception ex)
            {
                Log.Information(ex, "The current schema version was unable to be queried from the database. It is likely that the database was just created or is otherwise empty. The application will continue and apply all schema scripts to the database.");
            }

            var resources = schemaAssembly.GetManifestResourceNames();

            // Replaces "{Version}" with the bare number, without padding: "Schema_{Version}.sql"
            // and 3 give "Schema_3.sql".
            string CreateScriptName(int scriptVersion)
                => scriptNameTemplate.Replace("{Version}", scriptVersion.ToString());

            string scriptName = CreateScriptName(scriptVersion);

            // Returns before opening a transaction when no script exists for the next version.
            if (!resources.Contains(scriptName))
            {
                Log.Verbose("The database schema is up to date.");
                return;
            }

            // All scripts share this transaction; an exception skips Commit, so disposal rolls
            // every applied script back.
            using var transaction = context.Database.BeginTransaction();

            int? finalScriptVersion = null;

            do
            {
                Log.Verbose("Applying schema version {Version} to the database...", scriptVersion);

                using var resourceStream = schemaAssembly.GetManifestResourceStream(scriptName);

                if (resourceStream == null)
                {
                    Log.Error("The schema update script at {UpdateScriptName} could not be loaded.", scriptName);
                    // Scripts applied before this one are still committed, with the version set to
                    // the last one that ran.
                    break;
                }

                using var reader = new StreamReader(resourceStream);
                var updateScript = reader.ReadToEnd();

                context.Database.ExecuteSqlRaw(updateScript);

                finalScriptVersion = scriptVersion;

                Log.Verbose("Successfully applied schema version {Version} to the database.", scriptVersion);

                scriptVersion++;
                scriptName = CreateScriptName(scriptVersion);
            }
            while (resources.Contains(scriptName));

            if (finalScriptVersion.HasValue)
            {
                Log.Verbose("Finalizing database schema update...");
                // Written inside the transaction so the stored version and the schema change
                // commit together.
                updateSchemaVersion(finalScriptVersion.Value);
                transaction.Commit();

                Log.Verbose("The database has been successfully updated to schema version {Version}.", finalScriptVersion);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An error occurred while attempting to update the database schema to the latest version.");
            throw;
        }
    }
}
