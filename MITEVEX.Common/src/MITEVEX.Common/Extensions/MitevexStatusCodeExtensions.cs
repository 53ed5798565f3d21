using MITEVEX.Common.Enums;

namespace MITEVEX.Common.Extensions;

public static class MitevexStatusCodeExtensions
{
    /// <summary>4xx and above: the operation failed.</summary>
    public static bool IsErrorCode(this MitevexStatusCode status) => (int)status >= 400;

    /// <summary>2xx: the operation succeeded (possibly with nothing to do or no content).</summary>
    public static bool IsSuccessStatusCode(this MitevexStatusCode status) => (int)status is >= 200 and < 300;

    /// <summary>"200 OK/Ok/Success/…": the number with every name of that value.</summary>
    public static string ToLogString(this MitevexStatusCode status)
    {
        var names = Enum.GetNames<MitevexStatusCode>().Where(name => Enum.Parse<MitevexStatusCode>(name) == status);
        return $"{(int)status} {string.Join('/', names)}".TrimEnd();
    }
}
