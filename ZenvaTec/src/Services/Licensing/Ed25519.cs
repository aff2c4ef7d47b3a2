using System;

namespace ZenvaTec.Services.Licensing
{
/// <summary>The Ed25519 check of a signed licence answer. The curve work is BouncyCastle's
/// (RFC 8032); this only adapts the call and the base64url text the server sends.</summary>
public static class Ed25519
{
    /// <summary>
    /// False for a key or signature of the wrong length as well as for a signature that does not
    /// match; never throws for bad input.
    /// </summary>
    public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        if (publicKey.Length != Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.PublicKeySize ||
            signature.Length != Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.SignatureSize)
        {
            return false;
        }
        try
        {
            return Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Verify(signature, 0, publicKey, 0, message, 0, message.Length);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Base64url without padding (RFC 4648 §5), as the server writes keys and signatures. Text
    /// that is not base64 gives an empty array, which <see cref="Verify"/> refuses.
    /// </summary>
    public static byte[] FromBase64Url(string text)
    {
        var s = text.Trim().Replace('-', '+').Replace('_', '/');
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        try
        {
            return Convert.FromBase64String(s);
        }
        catch (FormatException)
        {
            return [];
        }
    }
}
}
