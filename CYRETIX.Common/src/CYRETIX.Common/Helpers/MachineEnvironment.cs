namespace CYRETIX.Common.Helpers;

/// <summary>
///     Reads and writes the machine's environment variables that configure CYRETIX. A written value takes effect for
///     processes started after the next restart of the computer.
/// </summary>
public static class MachineEnvironment
{
    public static string? Get(string name) =>
        Environment.GetEnvironmentVariable(name);

    public static void Set(string name, string? value) =>
        Environment.SetEnvironmentVariable(name, value, EnvironmentVariableTarget.Machine);
}
