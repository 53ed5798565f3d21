namespace MITEVEX.Common.Enums;

/// <summary>Role of a CYRETIX: a server (parent, registered with MITEVEX or hosting children) or a client (child).</summary>
[Flags]
public enum CyretixRole
{
    NONE = 0,
    CLIENT = 1,
    SERVER = 2,
    SECONDARY = 4,
    Updater = CLIENT,
    Main = SERVER,
    Host = SERVER | SECONDARY,
}
