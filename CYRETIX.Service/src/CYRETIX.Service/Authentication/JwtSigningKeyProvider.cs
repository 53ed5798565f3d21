/*
 * Holds two JWT signing key strings seeded with random GUIDs; only the Mitevex key is settable.
 */
namespace CYRETIX.Service.Authentication;

public static class JwtSigningKeyProvider
{
    public static string MitevexSigningKey    { get; set; } = Guid.NewGuid().ToString();
    public static string LocalSigningKey  { get; }      = Guid.NewGuid().ToString();
}
