// Stand-in for the commercial Telerik UI for WPF: only the accent colours of Telerik.Windows.Controls.Windows11Palette
// that CYRETIX.UI's ObsafenBranding sets. It keeps the values; no Telerik theme or control reads them here.
using System.Windows.Media;

namespace Telerik.Windows.Controls;

public class Windows11Palette
{
    public static Windows11Palette Palette { get; } = new();

    public Color AccentColor { get; set; }
    public Color AccentMouseOverColor { get; set; }
    public Color AccentPressedColor { get; set; }
    public Color AccentSelectedColor { get; set; }
}
