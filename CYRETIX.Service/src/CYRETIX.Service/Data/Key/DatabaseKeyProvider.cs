using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace CYRETIX.Service.Data.Key
{
    /// <summary>
    /// Process-wide registry of database keys by version. Entries are only added, never removed or
    /// replaced, and the concurrent dictionary lets threads register and read keys at the same
    /// time.
    /// </summary>
    public static class DatabaseKeyProvider
    {
        private static readonly ConcurrentDictionary<int, string> _databaseKeys = new();


        /// <summary>
        /// Registers a dynamic database encryption key into the internal list of keys.
        /// </summary>
        public static void Register(int version, string key)
        {
            // Versions start at 1 because GetLatestVersion requires the registered set to be
            // exactly 1..N.
            if (version <= 0)
            {
                Log.Error("The database key version must be a positive integer. Version: {KeyVersion}", version);
                throw new ArgumentOutOfRangeException(nameof(version), $"The database key version must be a positive integer. Version: {version}");
            }

            // TryAdd is atomic. If two callers register the same version, only one succeeds and
            // the first key is kept.
            if (!_databaseKeys.TryAdd(version, key))
            {
                Log.Error("Cannot register database key: Version {KeyVersion} is already registered.", version);
                throw new ArgumentException($"Cannot register database key: Version {version} is already registered.");
            }
        }

        /// <summary>
        /// Retrieves the database key associated with the specified version.
        /// </summary>
        public static string GetKey(int version)
        {            
            if (!_databaseKeys.TryGetValue(version, out var key))
            {
                Log.Error("Requested database key version {KeyVersion} does not exist.", version);
                throw new Exception($"Requested database key version {version} does not exist.");
            }
            
            return key;
        }

        /// <summary>
        /// Gets the latest database key version that exists, based on the incremental order.
        /// </summary>
        public static int GetLatestVersion()
        {
            // Order the version numbers
            var orderedVersions = _databaseKeys.Keys
                .OrderBy(version => version)
                .ToList();
           
            if (orderedVersions.Count == 0)
            {
                Log.Error("No database keys have been registered.");
                throw new Exception("No database keys have been registered.");
            }

            // Verify that it is a sequence from 1 to N
            int latestVersion = orderedVersions.Last();
            // Any gap fails, not only a missing 1. For example, {1,2,3} gives 3, while {1,3} or
            // {2,3} throws.
            if (orderedVersions.Count != latestVersion || !orderedVersions.SequenceEqual(Enumerable.Range(1, latestVersion)))
            {
                Log.Error("The database key versions are not in sequence: {KeyVersions}", orderedVersions);
                throw new Exception($"The database key versions are not in sequence: '{string.Join(", ", orderedVersions)}'.");
            }

            return latestVersion;
        }

        /// <summary>
        /// Gets the last registered database key.
        /// </summary>
        public static string GetLatestKey()
            => _databaseKeys[GetLatestVersion()];
    }
}
