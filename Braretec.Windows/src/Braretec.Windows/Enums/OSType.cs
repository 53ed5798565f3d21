namespace Braretec.Windows.Enums
{
    /// <summary>
    /// Win32_OperatingSystem.OSType (uint16); the numbers are those of CIM_OperatingSystem.OSType.
    /// </summary>
    public enum OSType : ushort
    {
        Unknown = 0,
        Other = 1,
        WINNT = 18,
        LINUX = 36
    }
}
