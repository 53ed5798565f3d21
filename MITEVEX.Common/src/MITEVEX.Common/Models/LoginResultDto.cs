/*
 * Result of a login: the entity Guid, global id and alias are required, while Roles starts as an
 * empty list rather than null.
 */
namespace MITEVEX.Common.Models;

public class LoginResultDto : ValueEquatable
{
    public required Guid EntityId { get; set; }
    public required int GlobalId { get; set; }
    public required string EntityAlias { get; set; }
    public List<string> Roles { get; set; } = new();

    protected override IEnumerable<object> GetPropertyValues()
    {
        return [EntityId, GlobalId, EntityAlias, Roles];
    }
}
