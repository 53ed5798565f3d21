/*
 * Entity global id with city, state and country; the required modifiers make an object initializer
 * set all four.
 */
namespace MITEVEX.Common.Models;

public class EntityLocationDto : ValueEquatable
{
    public required int GlobalId { get; set; }
    public required string City { get; set; }
    public required string State { get; set; }
    public required string Country { get; set; }

    protected override IEnumerable<object> GetPropertyValues()
    {
        return [GlobalId, City, State, Country];
    }
}
