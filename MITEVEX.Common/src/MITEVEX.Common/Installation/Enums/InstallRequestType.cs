namespace MITEVEX.Common.Installation.Enums;

public enum InstallRequestType
{
    Passive = 0,
    InstallRequest = 1,
    Update = 2,
}
