/*
 * City, state and country as three required strings, all passed to the ValueEquatable base.
 */
namespace MITEVEX.Common.Models;

public class LocationDto : ValueEquatable
{
    public required string City { get; set; }
    public required string State { get; set; }
    public required string Country { get; set; }

    protected override IEnumerable<object> GetPropertyValues()
    {
        return [City, State, Country];
    }
}
