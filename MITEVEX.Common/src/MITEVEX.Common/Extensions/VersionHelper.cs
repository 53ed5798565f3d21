namespace MITEVEX.Common.Extensions;

public static class VersionHelper
{
    public static Version? GetAssemblyVersion<T>() => typeof(T).Assembly.GetName().Version;

    /// <summary>Compares two versions; null is lowest and an unset (-1) component counts as 0.</summary>
    public static int CompareTo(Version? left, Version? right) =>
        left is null || right is null ? (left is null ? 0 : 1) - (right is null ? 0 : 1) : Normalize(left).CompareTo(Normalize(right));

    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
