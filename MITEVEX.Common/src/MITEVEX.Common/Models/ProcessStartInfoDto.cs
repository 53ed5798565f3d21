/*
 * Holds the settings for launching an installer or another process, with a separate argument
 * string for each install mode, and converts them to and from System.Diagnostics.ProcessStartInfo.
 * Equality comes from the ValueEquatable base, using the values that GetPropertyValues yields. The
 * mode-aware ToProcessStartInfo picks arguments through a fallback chain. It can also switch a
 * silent request to interactive, and it reports the mode actually used through its out parameter.
 * The parameterless overload copies the stored fields as they are.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace MITEVEX.Common.Models
{
    public class ProcessStartInfoDto : ValueEquatable
    {
        public string? FileName { get; set; }
        public string? Arguments { get; set; }
        public string? InteractiveArguments { get; set; }
        public string? SilentArguments { get; set; }
        public string? ModifyArguments { get; set; }
        public string? UninstallArguments { get; set; }

        public bool UseShellExecute { get; set; }
        public bool CreateNoWindow { get; set; }
        public ProcessWindowStyle WindowStyle { get; set; }

        public ProcessStartInfoDto()
        {
        }

        public ProcessStartInfoDto(string fileName)
        {
            FileName = fileName;
        }

        public ProcessStartInfoDto(string fileName, string arguments) : this(fileName)
        {
            Arguments = arguments;
        }

        /// <summary>
        /// Yields every property in a fixed order as the values the base class compares for
        /// equality. The null-forgiving operators let null strings pass through as elements.
        /// </summary>
        protected override IEnumerable<object> GetPropertyValues()
        {
            yield return FileName!;
            yield return Arguments!;
            yield return InteractiveArguments!;
            yield return SilentArguments!;
            yield return ModifyArguments!;
            yield return UninstallArguments!;
            yield return UseShellExecute;
            yield return CreateNoWindow;
            yield return WindowStyle;
        }

        public ProcessStartInfo ToProcessStartInfo(Installation.Enums.InstallMode installMode, out Installation.Enums.InstallMode newInstallMode)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();

            newInstallMode = installMode;

            // Each mode tries its own arguments first, then InteractiveArguments, then the generic
            // Arguments. For example, Modify with ModifyArguments null and InteractiveArguments
            // "/i" yields "/i". Silent mode also falls back to InteractiveArguments. Any other
            // mode gives null.
            var args = installMode switch
            {
                Installation.Enums.InstallMode.InteractiveInstall => InteractiveArguments ?? SilentArguments ?? Arguments,
                Installation.Enums.InstallMode.SilentInstall => SilentArguments ?? InteractiveArguments ?? Arguments,
                Installation.Enums.InstallMode.Modify => ModifyArguments ?? InteractiveArguments ?? Arguments,
                Installation.Enums.InstallMode.Uninstall => UninstallArguments ?? InteractiveArguments ?? Arguments,
                _ => null
            };

            // A null result becomes an empty string, so the returned Arguments is never null.
            startInfo.Arguments = args ?? string.Empty;

            if (FileName != null)
            {
                startInfo.FileName = FileName;
            }

            // This tests the raw SilentArguments, not args. So a silent request served by
            // InteractiveArguments or Arguments runs with a visible window, and the caller gets
            // InteractiveInstall back.
            if (installMode == Installation.Enums.InstallMode.SilentInstall && SilentArguments == null) // if no silent arguments, switch silent to interactive
            {
                newInstallMode = Installation.Enums.InstallMode.InteractiveInstall;
            }

            // These values are fixed here, and the object's own UseShellExecute, CreateNoWindow
            // and WindowStyle are ignored. Only an effective silent mode hides the window.
            startInfo.UseShellExecute = true;
            startInfo.CreateNoWindow = false;
            startInfo.WindowStyle = newInstallMode == Installation.Enums.InstallMode.SilentInstall ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal;

            return startInfo;
        }

        /// <summary>
        /// Copies stored values directly, with no mode selection. A null FileName or Arguments
        /// leaves the ProcessStartInfo defaults in place.
        /// </summary>
        public ProcessStartInfo ToProcessStartInfo()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();

            if (FileName != null)
            {
                startInfo.FileName = FileName;
            }

            if (Arguments != null)
            {
                startInfo.Arguments = Arguments;
            }

            startInfo.UseShellExecute = UseShellExecute;
            startInfo.CreateNoWindow = CreateNoWindow;
            startInfo.WindowStyle = WindowStyle;

            return startInfo;
        }

        /// <summary>
        /// Captures only the file name, the generic arguments and the window settings. The per-mode
        /// argument properties stay null.
        /// </summary>
        public static ProcessStartInfoDto FromProcessStartInfo(ProcessStartInfo startInfo)
        {
            return new ProcessStartInfoDto(startInfo.FileName, startInfo.Arguments)
            {
                UseShellExecute = startInfo.UseShellExecute,
                CreateNoWindow = startInfo.CreateNoWindow,
                WindowStyle = startInfo.WindowStyle
            };
        }
    }
}
