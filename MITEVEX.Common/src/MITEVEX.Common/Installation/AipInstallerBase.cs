/*
 * Opens an AIP install package, a zip archive that holds a procedure.json file. It extracts the
 * archive into a directory named after the package path without its extension, deserializes the
 * procedure, and builds the lookup table used to replace variable tokens in procedure values. The
 * constructor validates the request and calls OpenAipPackage to fill the package path, extraction
 * directory and procedure. Only then does it collect variables, because the core variables read
 * ExtractedPackageDir and InstallProcedure. The static GetProcedure overloads reuse the same
 * extraction to read a procedure alone and delete the extracted directory afterwards.
 * ExtractStartInfo parses a JSON string into a ProcessStartInfoDto and reports failures as status
 * codes rather than exceptions.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using MITEVEX.Common.Enums;
using MITEVEX.Common.Installation.Enums;
using MITEVEX.Common.Installation.Models;
using MITEVEX.Common.Models;
using Serilog;

namespace MITEVEX.Common.Installation;

public abstract partial class AipInstallerBase
{
    public readonly InstallRequestDto InstallRequest;
    public readonly InstallPackageInformationDto InstallPackageInfo;
    /// <summary>
    /// PackagePath, ExtractedPackageDir and InstallProcedure are written through out parameters of
    /// OpenAipPackage in the constructor, the only place readonly fields may be assigned.
    /// </summary>
    public readonly string PackagePath;
    public readonly string ExtractedPackageDir;
    public readonly InstallProcedure InstallProcedure;

    /// <summary>
    /// Relaxed escaping leaves most non-ASCII and HTML-sensitive characters unescaped when
    /// ExtractAipFile passes the directory path through the serializer.
    /// </summary>
    protected static readonly JsonSerializerOptions _jsonEscapeOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    /// <summary>
    /// Lets procedure.json contain comments and trailing commas.
    /// </summary>
    protected static readonly JsonSerializerOptions _jsonProcedureOptions = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };
    /// <summary>
    /// Keyed by the bracketed token text, e.g. "[$ExDir]" for global variables and "[Name]" for
    /// procedure variables, so DetemplateVariable can look up a regex match directly.
    /// </summary>
    protected readonly Dictionary<string, InstallVariable> _installVariables;

    protected AipInstallerBase(InstallRequestDto installRequest, List<InstallVariable> initialInstallVariables)
    {
        Log.Verbose($"{nameof(AipInstallerBase)} is being constructed. {nameof(InstallRequest)}: {{@InstallRequest}}, InitialInstallVariables: {{@InitialInstallVariables}}", installRequest, initialInstallVariables);

        ArgumentNullException.ThrowIfNull(installRequest);
        // FilePath must be non-null here even when FilePathOverride will be used in its place.
        ArgumentNullException.ThrowIfNull(installRequest.InstallPackage, nameof(installRequest.InstallPackage));
        ArgumentNullException.ThrowIfNull(installRequest.InstallPackage.FilePath, nameof(installRequest.InstallPackage.FilePath));
        ArgumentNullException.ThrowIfNull(initialInstallVariables);

        InstallRequest = installRequest;

        // Must run before CollectInstallVariables, which reads ExtractedPackageDir and
        // InstallProcedure. It can also rewrite InstallRequest.InstallMode.
        OpenAipPackage(InstallRequest, out PackagePath, out ExtractedPackageDir, out InstallProcedure);
        InstallPackageInfo = InstallRequest.InstallPackage;

        _installVariables = CollectInstallVariables(initialInstallVariables);

        Log.Verbose("AipInstallerBase was constructed. InstallPackageInfo: {@InstallPackageInfo}, ExtractedPackageDir: {ExtractedPackageDir}, InstallProcedure: {@InstallProcedure}, InstallVariables: {@InstallVariables}", InstallPackageInfo, ExtractedPackageDir, InstallProcedure, _installVariables);
    }

    /// <summary>
    /// Extracts the zip and returns the target directory. Before use, the path is serialized as a
    /// JSON string with relaxed escaping and its surrounding quotes are trimmed. A failure to
    /// create the directory is only a warning, because extraction creates it as well. An
    /// access-denied error during extraction is also tolerated, while any other extraction error is
    /// rethrown.
    /// </summary>
    private static string ExtractAipFile(string filePath)
    {
        try
        {
            Log.Verbose("AipInstallerBase.ExtractAipFile was called. PackagePath: {PackagePath}", filePath);

            string packageDir = Path.ChangeExtension(filePath, null);
            packageDir = JsonSerializer.Serialize(packageDir, _jsonEscapeOptions);
            packageDir = packageDir.Trim('"');

            try {
                Directory.CreateDirectory(packageDir);
            }
            catch (Exception ex) {
                Log.Warning(ex, "An error occurred while attempting to create the package directory. PackageDir: {PackageDir}", packageDir);
            }

            try {
                // The final true overwrites files left in the same directory by an earlier
                // extraction.
                ZipFile.ExtractToDirectory(filePath, packageDir, System.Text.Encoding.UTF8, true);
            }
            catch (UnauthorizedAccessException ex) {
                Log.Warning(ex, "Access to a file system entry was denied while attempting to extract the install package. It is likely that the extracted package is intact and that the application can continue. PackageDir: {PackageDir}", packageDir);
            }
            catch (Exception ex) {
                Log.Error(ex, "An error occurred while attempting to extract the install package. PackageDir: {PackageDir}", packageDir);
                throw;
            }

            return packageDir;
        }
        catch (Exception ex) {
            Log.Error(ex, "An unknown error occurred while attempting to extract the install package.");
            throw;
        }
    }

    /// <summary>
    /// Reads procedure.json from the extraction root. A missing file, invalid JSON and a literal
    /// null document all end in an exception that is logged and rethrown to the caller.
    /// </summary>
    private static InstallProcedure DeserializeProcedureFile(string extractedPackageDir)
    {
        try
        {
            Log.Verbose("AipInstallerBase.DeserializeProcedureFile was called.");

            string file = Path.Combine(extractedPackageDir, "procedure.json");
            InstallProcedure? installProcedure;

            try {
                using FileStream fs = new(file, FileMode.Open, FileAccess.Read, FileShare.Read);

                installProcedure = JsonSerializer.Deserialize<InstallProcedure>(fs, _jsonProcedureOptions);
            }
            catch (Exception ex) {
                Log.Error(ex, "An error occurred while attempting to deserialize the install package procedure.");
                throw;
            }

            // Deserialize yields null when the file's content is the JSON literal null.
            if (installProcedure == null) {
                NullReferenceException ex = new("installProcedure was null.");
                Log.Error(ex, "The install procedure file was deserialized without a result.");
                throw ex;
            }

            return installProcedure;
        }
        catch (Exception ex) {
            Log.Error(ex, "An unknown error occurred while attempting to deserialize the install package procedure.");
            throw;
        }
    }

    /// <summary>
    /// Extracts, deserializes and derives the install mode: SilentInstall when the procedure's
    /// ExecutionType has the Silent flag, otherwise Install. Exceptions from either step propagate.
    /// </summary>
    protected static void OpenAipPackage(string packagePath, out string extractedPackageDir, out InstallProcedure installProcedure, out InstallMode procedureInstallMode)
    {
        extractedPackageDir = ExtractAipFile(packagePath);
        installProcedure = DeserializeProcedureFile(extractedPackageDir);
        procedureInstallMode = installProcedure.ExecutionType.HasFlag(InstallPackageExecutionType.Silent)
            ? InstallMode.SilentInstall
            : InstallMode.Install;
    }

    /// <summary>
    /// FilePathOverride takes precedence over the package's own FilePath. The request is mutated: a
    /// ProcedureDefault install mode is replaced with the mode derived from the procedure, and any
    /// explicit mode is left as it is.
    /// </summary>
    protected static void OpenAipPackage(InstallRequestDto installRequest, out string packagePath, out string extractedPackageDir, out InstallProcedure installProcedure)
    {
        packagePath = installRequest.FilePathOverride ?? installRequest.InstallPackage.FilePath;
        OpenAipPackage(packagePath, out extractedPackageDir, out installProcedure, out InstallMode procedureInstallMode);
        if (installRequest.InstallMode == InstallMode.ProcedureDefault) {
            installRequest.InstallMode = procedureInstallMode;
        }
    }

    /// <summary>
    /// Reads the procedure without keeping the extracted files. Any failure while opening is
    /// reported as AipMalformed, and a failed cleanup only logs a warning. Like the overload it
    /// calls, this can change installRequest.InstallMode.
    /// </summary>
    public static (InstallProcedure? installProcedure, MitevexStatusCode status) GetProcedure(InstallRequestDto installRequest)
    {
        InstallProcedure? installProcedure;
        string extractedPackageDir;
        try {
            OpenAipPackage(installRequest, out _, out extractedPackageDir, out installProcedure);
        }
        catch (Exception ex) {
            Log.Error(ex, "An error occurred while attempting to get the install procedure. InstallRequest: {@InstallRequest}", installRequest);
            return (null, MitevexStatusCode.AipMalformed);
        }

        try {
            Directory.Delete(extractedPackageDir, true);
        }
        catch (Exception ex) {
            Log.Warning(ex, "The extracted package directory could not be deleted. ExtractedDir: {ExtractedDir}", extractedPackageDir);
        }

        return (installProcedure, MitevexStatusCode.OK);
    }

    /// <summary>
    /// procedureInstallMode stays ProcedureDefault when the path is blank or opening fails. Only a
    /// null, empty or whitespace path yields NotFound; a path to a missing file reaches
    /// OpenAipPackage and yields AipMalformed.
    /// </summary>
    public static (InstallProcedure? installProcedure, MitevexStatusCode status) GetProcedure(string packagePath, out InstallMode procedureInstallMode)
    {
        procedureInstallMode = InstallMode.ProcedureDefault;
        if (string.IsNullOrWhiteSpace(packagePath)) {
            Log.Error("Cannot extract package procedure definition: The package at path '{PackagePath}' does not exist.", packagePath);
            return (null, MitevexStatusCode.NotFound);
        }

        InstallProcedure? installProcedure;
        string extractedPackageDir;
        try {
            OpenAipPackage(packagePath, out extractedPackageDir, out installProcedure, out procedureInstallMode);
        }
        catch (Exception ex) {
            Log.Error(ex, "The package could not be deserialized.");
            return (null, MitevexStatusCode.AipMalformed);
        }

        try {
            Directory.Delete(extractedPackageDir, true);
        }
        catch (Exception ex) {
            Log.Warning(ex, "The extracted package directory could not be deleted. ExtractedDir: {ExtractedDir}", extractedPackageDir);
        }

        return (installProcedure, MitevexStatusCode.OK);
    }

    /// <summary>
    /// Registers the core package values under both a long and a short name, then the caller's
    /// initial variables, both as global "[$Key]" tokens. Finally it adds the procedure's own
    /// variables as "[Key]" tokens. Dictionary.Add throws on a repeated key, so two variables whose
    /// sanitized keys match within the same scope make construction throw.
    /// </summary>
    private Dictionary<string, InstallVariable> CollectInstallVariables(List<InstallVariable> initialInstallVariables)
    {
        Dictionary<string, InstallVariable> installVariables = [];

        List<InstallVariable> coreInstallVariables =
        [
            new ("ExtractedPath", ExtractedPackageDir),
            new ("ExDir", ExtractedPackageDir),
            new (nameof(InstallProcedure.PackageId), InstallProcedure.PackageId.ToString()),
            new ("PkgId", InstallProcedure.PackageId.ToString()),
            new (nameof(InstallProcedure.ProductId), InstallProcedure.ProductId.ToString()),
            new ("PrdId", InstallProcedure.ProductId.ToString()),
            new (nameof(InstallProcedure.ProductVersion), InstallProcedure.ProductVersion.ToString()),
            new ("PrdVs", InstallProcedure.ProductVersion.ToString()),
            new (nameof(InstallProcedure.ExecutionType), InstallProcedure.ExecutionType.ToString()),
            new ("ExTyp", InstallProcedure.ExecutionType.ToString()),
        ];

        AddInstallVariables(ref installVariables, coreInstallVariables, true);
        AddInstallVariables(ref installVariables, initialInstallVariables, true);
        if (InstallProcedure.InstallVariables != null) {
            AddInstallVariables(ref installVariables, InstallProcedure.InstallVariables, false);
        }

        return installVariables;
    }

    /// <summary>
    /// Strips every character other than letters, digits and underscore from the key before
    /// bracketing it; e.g. key "Install-Dir" with isGlobal true becomes "[$InstallDir]". A key made
    /// only of stripped characters becomes "[$]" or "[]", which the token pattern never matches.
    /// </summary>
    private static void AddInstallVariables(ref Dictionary<string, InstallVariable> installVariables, List<InstallVariable> variables, bool isGlobal = false)
    {
        foreach (InstallVariable variable in variables) {
            StringBuilder keyBuilder = new();
            keyBuilder
                .Append(isGlobal ? "[$" : '[')
                .Append(SanitizedKeyPattern().Replace(variable.Key, ""))
                .Append(']');

            string key = keyBuilder.ToString();

            installVariables.Add(key, variable);
        }
    }

    /// <summary>
    /// Replaces each "[Name]" or "[$Name]" token in value with the matching variable's DefaultValue
    /// and leaves unknown tokens untouched; e.g. "[$ExDir]/setup.exe" with ExtractedPackageDir
    /// "/tmp/pkg" gives "/tmp/pkg/setup.exe". The replacement is a single pass, so tokens inside
    /// substituted values are not expanded.
    /// </summary>
    protected string DetemplateVariable(string value)
    {
        return InstallVariableKeyPattern().Replace(value, match => _installVariables.TryGetValue(match.Value, out var variable) ? variable.DefaultValue : match.Value);
    }

    [GeneratedRegex(@"[^A-Za-z0-9_]")]
    private static partial Regex SanitizedKeyPattern();

    /// <summary>
    /// Matches the same character set that keys are sanitized to, with the optional $ marking a
    /// global variable.
    /// </summary>
    [GeneratedRegex(@"\[\$?[A-Za-z0-9_]+\]")]
    private static partial Regex InstallVariableKeyPattern();

    /// <summary>
    /// Malformed JSON maps to BadData, while JSON that parses to null maps to CouldNotConvert. The
    /// serializer's default options are used, so property names must match in case exactly.
    /// </summary>
    public static (ProcessStartInfoDto? processStartInfo, MitevexStatusCode status) ExtractStartInfo(string value)
    {
        Log.Verbose("AipInstallerBase.ExtractStartInfo was called. Value: {Value}", value);

        ProcessStartInfoDto? processStartInfo;
        try {
            processStartInfo = JsonSerializer.Deserialize<ProcessStartInfoDto>(value);
        }
        catch (Exception ex) {
            Log.Error(ex, "The value could not be deserialized into a ProcessStartInfoDto. Value: {Value}", value);
            return (null, MitevexStatusCode.BadData);
        }

        if (processStartInfo == null) {
            Log.Error("The value could not be deserialized into a ProcessStartInfoDto. Value: {Value}", value);
            return (null, MitevexStatusCode.CouldNotConvert);
        }

        Log.Verbose("Extracted ProcessStartInfoDto from the value. ProcessStartInfo: {@ProcessStartInfo}", processStartInfo);
        return (processStartInfo, MitevexStatusCode.OK);
    }
}
