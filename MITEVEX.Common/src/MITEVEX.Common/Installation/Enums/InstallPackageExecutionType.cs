using System.Text.Json.Serialization;

namespace MITEVEX.Common.Installation.Enums;

/// <summary>How a package runs (procedure.json "ExecutionType": a number or names such as "Start, Silent").</summary>
[Flags]
[JsonConverter(typeof(JsonStringEnumConverter<InstallPackageExecutionType>))]
public enum InstallPackageExecutionType
{
    None = 0,
    Start = 1,
    Silent = 2,
}
