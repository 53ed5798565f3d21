namespace MITEVEX.Common.Installation.Enums;

public enum InstallMode
{
    ProcedureDefault = 0,
    Install = 1,
    InteractiveInstall = Install,
    SilentInstall = 2,
    Silent = SilentInstall,
    Modify = 3,
    ModifyOrRepair = Modify,
    Uninstall = 4,
}
