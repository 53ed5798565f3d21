/*
 * Minimal entity reference: a required global id and alias, both passed to the ValueEquatable
 * base.
 */
namespace MITEVEX.Common.Models;

public class EntityMinDto : ValueEquatable
{
    public required int GlobalId { get; set; }
    public required string Alias { get; set; }

    protected override IEnumerable<object> GetPropertyValues()
    {
        return [GlobalId, Alias];
    }
}
