namespace MITEVEX.Common.Enums;

/// <summary>State of a download/installation (serialized as a byte; numbers after the HTTP codes of the same meaning).</summary>
public enum InstallState : byte
{
    None = 0,
    Requesting = 102,
    Complete = 200,
    Downloaded = 201,
    Installing = 206,
}
