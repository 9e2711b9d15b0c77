/*
 * Derives X25519 public keys from base64 private keys and generates fresh random keypairs. The
 * data path is base64, then an unsigned little-endian BigInteger, then the ladder with base point
 * u = 9, then 32 bytes, then base64. Both public entry points first run SelfTestOk over the
 * known-answer vectors and return null on any mismatch. They also return null on bad input rather
 * than throw.
 */
using System.Linq;

using System.Numerics;
using System.Security.Cryptography;

namespace VelvaRio;

// WireGuard keys are just X25519 (RFC 7748): 32 random bytes IS the private key, the public key is the clamped
// montgomery ladder applied to the base point. Implemented in managed code (BigInteger).
static class WgKeygen
{
    static readonly BigInteger P = (BigInteger.One << 255) - 19;
    static readonly BigInteger A24 = 121665;
    static readonly BigInteger Two = 2;

    /// <summary>
    /// C# % keeps the dividend's sign, so a negative difference such as x2 - z2 is shifted back
    /// into [0, P); for example, -3 becomes P - 3.
    /// </summary>
    static BigInteger Mod(BigInteger x) { var r = x % P; return r < 0 ? r + P : r; }

    static BigInteger FromB64(string b64) => new(Convert.FromBase64String(b64), isUnsigned: true);

    static byte[] ToBytes32(BigInteger v)
    {
        // Values reduced mod P are below 2^255 and fit in 32 bytes; shorter arrays leave the high
        // bytes zero.
        var b = v.ToByteArray(isUnsigned: true); // LE
        var o = new byte[32];
        Array.Copy(b, o, Math.Min(b.Length, 32));
        return o;
    }

    // RFC 7748 X25519
    static BigInteger X25519(BigInteger kRaw, BigInteger uRaw)
    {
        // Clamping clears the low three bits and bit 255 and sets bit 254; for example, kRaw = 1
        // becomes 2^254.
        var k = (kRaw & ((BigInteger.One << 255) - 1) & ~(BigInteger)7) | (BigInteger.One << 254);
        var u = uRaw & ((BigInteger.One << 255) - 1);
        BigInteger x1 = u, x2 = 1, z2 = 0, x3 = u, z3 = 1;
        int swap = 0;
        for (int t = 254; t >= 0; t--)
        {
            int bit = (int)((k >> t) & 1);
            // swap holds the previous bit, so the pair is exchanged only when the current bit
            // differs from it.
            swap ^= bit;
            if (swap == 1) { (x2, x3) = (x3, x2); (z2, z3) = (z3, z2); }
            swap = bit;
            var A = Mod(x2 + z2); var AA = A * A % P;
            var B = Mod(x2 - z2); var BB = B * B % P;
            var E = Mod(AA - BB);
            var C = Mod(x3 + z3);
            var DA = Mod(x3 - z3) * A % P;
            var CB = C * B % P;
            x3 = Mod((DA + CB) * (DA + CB));
            z3 = Mod(x1 * (DA - CB) * (DA - CB));
            x2 = AA * BB % P;
            z2 = Mod(E * Mod(AA + A24 * E));
        }
        // Undoes any exchange still pending after bit 0.
        if (swap == 1) { (x2, x3) = (x3, x2); (z2, z3) = (z3, z2); }
        // Divides by z2 through Fermat's inverse z2^(P-2); a zero z2 gives 0.
        return x2 * BigInteger.ModPow(z2, P - Two, P) % P;
    }

    static readonly (string priv, string pub)[] Vectors = // known answers
    {
        ("AQAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=", "L+V9o0fNYkMVKNqsX7spBzD/9oSvxM/C7ZCZX1jLO3Q="),
        ("AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh8=", "j0DFrbaPJWJK5bIU6nZ6bslNgp09e14a0bpvPiE4KF8="),
        ("q6urq6urq6urq6urq6urq6urq6urq6urq6urq6urq6s=", "43EthRoOXXm4McXjSrIrQaGYFx3iCbi4+sojoRxiSFk="),
        ("Els46htf23b0iDCqwBsMbkSx12rM/pxqA0/cr/kJETs=", "pgTKkQGMRMcdpxW0BDpHFSMk7Vyeq0qO0izIzYxvtWc="),
    };

    internal static string PublicFromPrivate(string privB64)
    {
        if (!SelfTestOk()) return null;
        try { return Convert.ToBase64String(ToBytes32(X25519(FromB64(privB64), 9))); }
        catch { return null; }
    }

    internal sealed record Keypair(string PrivateKeyB64, string PublicKeyB64);
    internal static Keypair Generate()
    {
        // The self-test reruns all four vectors on every call.
        if (!SelfTestOk()) return null;
        var prv = new byte[32];
        RandomNumberGenerator.Fill(prv);
        var priv = Convert.ToBase64String(prv);
        var pub = Convert.ToBase64String(ToBytes32(X25519(new BigInteger(prv, isUnsigned: true), 9)));
        return new(priv, pub);
    }

    // run this before believing anything the ladder computes: a wrong shared key is a connection that
    // completes and silently fails to decrypt with no error anywhere.
    internal static bool SelfTestOk()
        => Vectors.All(v => PublicFromPrivateUnchecked(v.priv) == v.pub);
    static string PublicFromPrivateUnchecked(string privB64)
        => Convert.ToBase64String(ToBytes32(X25519(FromB64(privB64), 9)));
}
