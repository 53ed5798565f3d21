using System.Security.Cryptography;
using System.Text;

namespace MITEVEX.Common.Authentication;

/// <summary>
/// The key a client (UI, Obsafen application, child CYRETIX) presents to get a CYRETIX token: an HMAC-SHA256, under the
/// secret that CYRETIX and its clients share, of the time the key was made and a random nonce. A key is valid for
/// <see cref="Lifetime"/> either side of the time it was made.
/// </summary>
public sealed class CyretixKey
{
    private static readonly byte[] _sharedSecret = Encoding.UTF8.GetBytes("Obsafen.CYRETIX.ClientKey.v1:7f3c2a9e-58d1-4b6e-a0c4-93e1d2b7f614");

    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);

    /// <summary>Unix time in milliseconds at which the key was made.</summary>
    public long Timestamp { get; init; }

    public string Nonce { get; init; } = string.Empty;

    public string Signature { get; init; } = string.Empty;

    public static CyretixKey Create()
    {
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        return new CyretixKey { Timestamp = timestamp, Nonce = nonce, Signature = Sign(timestamp, nonce) };
    }

    public static bool IsValid(CyretixKey? key) =>
        key is not null
        && Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - key.Timestamp) <= Lifetime.TotalMilliseconds
        && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(Sign(key.Timestamp, key.Nonce ?? string.Empty)), Encoding.UTF8.GetBytes(key.Signature ?? string.Empty));

    private static string Sign(long timestamp, string nonce) =>
        Convert.ToBase64String(HMACSHA256.HashData(_sharedSecret, Encoding.UTF8.GetBytes($"{timestamp}:{nonce}")));
}
