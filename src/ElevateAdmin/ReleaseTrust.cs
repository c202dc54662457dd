/*
 * Holds the release constants compiled into setup: the PEM public key, this build's version string
 * and its sequence number.
 */
namespace ElevateAdmin;

/// <summary>Build-embedded trust policy.</summary>
public static class ReleaseTrust
{
    public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEfne8i3AiFe+msIA5Dlsam6ZvJgQQ\nH3P7ncAUSIVqg0o9kDB/SIK7E33sqfEMEkwWBHAsEvzb13rVabewc8xSbw==\n-----END PUBLIC KEY-----";
    public const string Version = "0.4.6";
    public const long Sequence = 13;
}
