/*
 * Exposes brand colors read from the application's resource dictionary and applies a role-based
 * accent color to the Telerik Windows 11 palette. GetAccentColorByRole chooses the color, and
 * SetAccentColorByRole passes it to SetAccentColor. SetAccentColor moves onto the UI dispatcher if
 * needed and then writes the same color into all four accent slots.
 */
using System.Windows.Media;
using MITEVEX.Common.Enums;
using MITEVEX.Common.Extensions;
using MITEVEX.Common.Models;
using static Telerik.Windows.Controls.Windows11Palette;

namespace CYRETIX.UI.Resources;

public static class ObsafenBranding
{
    /// <summary>
    /// Each access looks the resource up again and unboxes it, so a missing key or a value that is
    /// not a Color makes the cast throw.
    /// </summary>
    public static Color ObsafenBlue => (Color)App.Current.Resources["ObsafenBlue"];
    public static Color ObsafenGreen => (Color)App.Current.Resources["ObsafenGreen"];
    public static Color ObsafenMint => (Color)App.Current.Resources["ObsafenMint"];
    public static Color ObsafenSprout => (Color)App.Current.Resources["ObsafenSprout"];
    public static Color ObsafenYellow => (Color)App.Current.Resources["ObsafenYellow"];

    public static Color GetAccentColorByRole(CyretixRole cyretixRole = CyretixRole.NONE)
    {
        var accentColor = Colors.DarkSlateGray;
        if (cyretixRole.HasFlag(CyretixRole.CLIENT))
        {
            accentColor = ObsafenBranding.ObsafenBlue;
        }
        // Checked after CLIENT, so a role that carries both flags ends up green, while a role with
        // neither flag keeps DarkSlateGray.
        if (cyretixRole.HasFlag(CyretixRole.SERVER))
        {
            accentColor = ObsafenBranding.ObsafenGreen;
        }

        return accentColor;
    }

    public static void SetAccentColorByRole(CyretixRole cyretixRole = CyretixRole.NONE)
    {
        SetAccentColor(GetAccentColorByRole(cyretixRole));
    }

    private static void SetAccentColor(Color accentColor)
    {
        // Palette writes must happen on the UI thread, so a caller on another thread re-enters
        // this method synchronously through the dispatcher.
        if (!App.Current.Dispatcher.CheckAccess())
        {
            App.Current.Dispatcher.Invoke(SetAccentColor, accentColor);
            return;
        }

        Palette.AccentColor = accentColor;
        Palette.AccentMouseOverColor = accentColor;
        Palette.AccentPressedColor = accentColor;
        Palette.AccentSelectedColor = accentColor;
    }
}
