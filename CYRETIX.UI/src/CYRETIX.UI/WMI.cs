namespace CYRETIX.UI;

/// <summary>
/// The machine's WMI values the UI shows, read through <see cref="Braretec.Windows.WMI"/>.
/// </summary>
public static class WMI
{
    private static readonly Braretec.Windows.WMI _wmi = new();

    public static string Domain => _wmi.Domain;
    public static string Workgroup => _wmi.Workgroup;
}
