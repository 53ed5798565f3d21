/*
 * Constant names of custom HTTP headers, all lowercase, shared by code that sends or reads them.
 */
namespace MITEVEX.Common.Http;

public static class MitevexHeaders
{
    public const string MachineId = "mitevex-machine-id";
    public const string RequestId = "mitevex-request-id";
    public const string InstallPackageInfo = "mitevex-install-package-info";
    public const string FileSizeBytes = "mitevex-file-size-bytes";
}
