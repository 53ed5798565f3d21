using System.Collections;

namespace MITEVEX.Common.Models;

/// <summary>Value semantics from <see cref="GetPropertyValues"/>; nested sequences are compared element by element.</summary>
public abstract class ValueEquatable : IEquatable<ValueEquatable>
{
    protected abstract IEnumerable<object?>? GetPropertyValues();

    public bool Equals(ValueEquatable? other) =>
        other is not null && (ReferenceEquals(this, other) || (GetType() == other.GetType() && ValuesEqual(GetPropertyValues(), other.GetPropertyValues())));

    public override bool Equals(object? obj) => Equals(obj as ValueEquatable);

    public override int GetHashCode() => GenerateHashCode(GetPropertyValues());

    public static bool operator ==(ValueEquatable? left, ValueEquatable? right) => left is null ? right is null : left.Equals(right);

    public static bool operator !=(ValueEquatable? left, ValueEquatable? right) => !(left == right);

    public static int GenerateHashCode(IEnumerable? values)
    {
        var hash = new HashCode();
        if (values is not null)
            foreach (var value in values)
                hash.Add(value is IEnumerable nested and not string ? GenerateHashCode(nested) : value?.GetHashCode() ?? 0);
        return hash.ToHashCode();
    }

    private static bool ValuesEqual(object? a, object? b)
    {
        if (a is IEnumerable ea and not string && b is IEnumerable eb and not string)
        {
            var left = ea.Cast<object?>().ToList();
            var right = eb.Cast<object?>().ToList();
            return left.Count == right.Count && left.Zip(right).All(p => ValuesEqual(p.First, p.Second));
        }
        return Equals(a, b);
    }
}
