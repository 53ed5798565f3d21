namespace CYRETIX.Common;

public static class FileExtensions
{
    /// <summary>
    ///     Returns <paramref name="path" /> if no file or folder exists there; otherwise the first free sibling path
    ///     "name (n).ext".
    /// </summary>
    public static string EnsureUnusedFilePath(this string path)
    {
        string directory = Path.GetDirectoryName(path) ?? "";
        string name = Path.GetFileNameWithoutExtension(path);
        string extension = Path.GetExtension(path);
        string candidate = path;
        for (int n = 1; File.Exists(candidate) || Directory.Exists(candidate); n++)
            candidate = Path.Combine(directory, $"{name} ({n}){extension}");
        return candidate;
    }
}
