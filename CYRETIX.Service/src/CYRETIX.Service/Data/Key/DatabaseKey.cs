using CYRETIX.Common.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Serilog;
using System;
using System.Security.Cryptography;
using System.Text;

namespace CYRETIX.Service.Data.Key
{
    public static class DatabaseKey
    {
        public static void Initialize()
        {
            var info = HardwareInfoProvider.LocalHardwareInfo;

            DatabaseKeyProvider.Register(1, HashValues(
                    info.ProcessorId,
                    info.BaseBoardProduct,
                    info.BaseBoardVersion
                ));

            DatabaseKeyProvider.Register(2, HashValues(
                    info.ProcessorId,
                    info.BaseBoardProduct
                ));
        }

        /// <summary>
        /// Ensures that the provided database uses the latest key for connection.
        /// 
        /// The DB is expected to use the latest key version. So we have to test keys
        /// starting from the latest and going down until we find one that works.
        /// When the correct key version is found, we can use it to open the connection
        /// and update the key to the latest : re-keying
        /// </summary>
        public static bool EnsureLatestKey(Func<string, string> getConnectionString)
        {
            int latestVersion = DatabaseKeyProvider.GetLatestVersion();

            for (int version = latestVersion; version > 0; version--)
            {
                string key = DatabaseKeyProvider.GetKey(version);
                string conn = getConnectionString(key);

                var options = new DbContextOptionsBuilder<CyretixDbContext>().UseSqlite(conn).Options;
                CyretixDbContext context = new(options);

                try
                {
                    // Test open the DB with this key version
                    context.Database.OpenConnection();
                    context.Database.CloseConnection();
                }
                catch (SqliteException sqliteEx) when (sqliteEx.SqliteErrorCode == SQLitePCL.raw.SQLITE_NOTADB)
                {
                    Log.Debug(sqliteEx, $"The database could not be opened with the {(version == latestVersion ? "target" : "old")} key version {{KeyVersion}}.", version);
                    continue; // Try next key
                }
                finally
                {
                    context?.Dispose();
                }

                if (version == latestVersion)
                {
                    Log.Verbose("The database is using the target key version {KeyVersion}.", version);
                    return true;
                }

                Log.Debug("The database was opened with the old key version {KeyVersion}.", version);
                return TryReKey(conn, latestVersion);
            }
            
            Log.Error("The database could not be opened with any known key versions.");
            return false;
        }

        /// <summary>
        /// Updates the key of the database reachable through the given connection string to the given key version.
        /// </summary>
        private static bool TryReKey(string connectionString, int keyVersion)
        {
            Log.Debug("Updating the database key to version {KeyVersion}...", keyVersion);

            try
            {
                using SqliteConnection connection = new(connectionString);
                connection.Open();

                using SqliteCommand command = connection.CreateCommand();
                string key = DatabaseKeyProvider.GetKey(keyVersion);

                // PRAGMA does not take parameters, so let SQLite quote the key
                command.CommandText = "SELECT quote($newKey);";
                command.Parameters.AddWithValue("$newKey", key);
                string? quotedKey = Convert.ToString(command.ExecuteScalar());
                command.Parameters.Clear();

                command.CommandText = "PRAGMA rekey = " + quotedKey + ";";
                command.ExecuteNonQuery();

                Log.Debug("Successfully updated the database key to version {KeyVersion}.", keyVersion);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to update the database key.");
                return false;
            }
        }

        private static string HashValues(params object[] values)
        {
            byte[] raw = Encoding.UTF8.GetBytes(
                string.Join(string.Empty, values)
            );

            byte[] hash = SHA512.HashData(raw);
            return Convert.ToBase64String(hash);
        }
    }
}
