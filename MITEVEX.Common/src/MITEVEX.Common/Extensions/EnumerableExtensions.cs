using System.Diagnostics.CodeAnalysis;

namespace MITEVEX.Common.Extensions;

public static class EnumerableExtensions
{
    /// <summary>The first item matching <paramref name="predicate"/> (or default), and whether there was one.</summary>
    public static T? TryGetEntity<T>(this IEnumerable<T> source, Func<T, bool> predicate, out bool found)
    {
        foreach (var item in source)
        {
            if (predicate(item))
            {
                found = true;
                return item;
            }
        }

        found = false;
        return default;
    }

    /// <summary>Whether an item matches <paramref name="predicate"/>; the first one is given out as <paramref name="entity"/>.</summary>
    public static bool TryGetEntity<T, TOut>(this IEnumerable<T> source, Func<T, bool> predicate, [NotNullWhen(true)] out TOut? entity) where T : class, TOut where TOut : class
    {
        entity = source.TryGetEntity(predicate, out bool found);
        return found;
    }
}
