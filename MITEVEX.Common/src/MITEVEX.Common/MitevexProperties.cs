namespace MITEVEX.Common;

/// <summary>
///     Properties commonly used across MITEVEX applications.
/// </summary>
public static class MitevexProperties
{
    /// <summary>
    /// Log property names; RequestId matches the key SchemaUpdater pushes.
    /// </summary>
    public const string RequestId = "RequestId";
    public const string RequestingMachineId = "RequestingMachineId";
    public const string CyretixMachineId = "CyretixMachineId";
}
