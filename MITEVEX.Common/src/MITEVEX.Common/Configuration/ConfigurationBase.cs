/*
 * Base class for configuration objects. The constructor stores the IConfiguration, logs the
 * object, then calls the subclass's ValidateConfigValues and throws InvalidOperationException if
 * it returns false. The static helpers log an error naming the key and return false instead of
 * throwing. That lets a validator run every check and report all failures before the constructor
 * throws once. ValidateConfigValues runs before the derived constructor body, so it must read from
 * Configuration rather than from fields that body sets.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace MITEVEX.Common.Configuration;

public abstract class ConfigurationBase
{
    public const int CustomToolProductFamilyId = 0;
    public const int CyretixProductFamilyId = 1;

    protected abstract bool ValidateConfigValues();

    protected IConfiguration Configuration { get; }

    protected ConfigurationBase(IConfiguration configSource)
    {
        Configuration = configSource;
        // The object is destructured and logged before validation, so invalid values also appear
        // in the log.
        Log.Information("Initializing Configuration: {@Configuration}", this);

        if (!ValidateConfigValues())
            throw new InvalidOperationException("The configuration is in an invalid state. See earlier errors for details.");
    }

    /// <summary>
    /// Returns false only when the key has no value and no default is supplied. A section that has
    /// only child entries has a null Value, so it counts as missing here.
    /// </summary>
    protected bool ConfigValueExists(string key, [NotNullWhen(true)] object? defaultValue)
    {
        if (Configuration.GetSection(key).Value != null)
            return true;

        if (defaultValue != null)
        {
            Log.Debug("A value for Key: {Key} was not specified in the configuration, but a default value was provided. DefaultValue: {@DefaultValue}", key, defaultValue);
            return true;
        }

        Log.Error("A value for Key: {Key} must be provided in the configuration or a default value must be provided.", key);
        return false;
    }

    protected static bool ValueIsValidHttpsUrl(string key, string value)
    {
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            // Both http and https pass; any other absolute URI, such as a file URI, fails.
            if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                return true;
        }

        Log.Error("The value for Key: {Key} must be a valid HTTP or HTTPS url. Value: {Value}", key, value);
        return false;
    }

    protected static bool ValueIsValidConnectionString(string key, string value)
    {
        try
        {
            // The builder checks only the key=value syntax, throwing ArgumentException when it is
            // malformed; it does not check keys or whether the server can be reached.
            var _ = new System.Data.Common.DbConnectionStringBuilder
            {
                ConnectionString = value
            };

            return true;
        }
        catch (ArgumentException ex)
        {
            Log.Error(ex, "The value for Key: {Key} must be a valid connection string. Value: {Value}", key, value);
            return false;
        }
    }

    protected static bool ValueReferencesExistingFile(string key, string value)
    {
        if (File.Exists(value))
            return true;

        Log.Error("The value for Key: {Key} must reference an existing file that the application has permission to access. Value: {Value}", key, value);
        return false;
    }

    protected static bool ValueReferencesExistingDirectory(string key, string value)
    {
        if (Directory.Exists(value))
            return true;

        // A missing directory is created, so the check also passes after a successful creation;
        // any failure is logged and returns false.
        try
        {
            Directory.CreateDirectory(value);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "The value for Key: {Key} must reference an existing directory that the application has permission to access. Value: {Value}", key, value);
            return false;
        }
    }

    protected static bool ValueIsPositiveTimeSpan(string key, TimeSpan value, bool allowZero = false)
    {
        // Negative values never pass; TimeSpan.Zero passes only when allowZero is true.
        if ((value > TimeSpan.Zero) || (allowZero && value == TimeSpan.Zero))
            return true;

        Log.Error("The value for Key: {Key} must be a positive " + (allowZero ? "or Zero" : "(non-zero)") + " TimeSpan. Value: {Value}, AllowZero: {AllowZero}", key, value, allowZero);
        return false;
    }

    /// <summary>
    /// failureMessage is joined into the template, so "must be above 0" logs "The value for Key:
    /// {Key} must be above 0. Value: {Value}".
    /// </summary>
    protected static bool ValueMeetsCondition<T>(string key, T value, Func<T, bool> constraint, string failureMessage = "violates the provided constraint")
    {
        if (constraint(value))
            return true;

        Log.Error("The value for Key: {Key} " + failureMessage + ". Value: {Value}", key, value);
        return false;
    }

    /// <summary>
    /// This directory sits under the machine-wide common application data folder.
    /// </summary>
    public static readonly string BraretecAppDataDir =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Obsafen"
        );

}
