// Stand-in for Lextm.SharpSnmpLib: USM security (SHA-1 authentication, AES-128 privacy, the user registry), written from the callers in this repository; not the library's code.
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Lextm.SharpSnmpLib.Security;

public interface IAuthenticationProvider
{
    /// <summary>The key for a password localised to an engine ID (RFC 3414 A.2).</summary>
    byte[] PasswordToKey(byte[] password, byte[] engineId);

    /// <summary>The authentication parameters of a whole message encoded with zeros in their place.</summary>
    byte[] ComputeHash(byte[] message, byte[] engineId);
}

public interface IPrivacyProvider
{
    IAuthenticationProvider AuthenticationProvider { get; }

    byte[] Encrypt(byte[] data, byte[] engineId, int engineBoots, int engineTime, out byte[] privacyParameters);

    byte[] Decrypt(byte[] data, byte[] engineId, int engineBoots, int engineTime, byte[] privacyParameters);
}

public sealed class SHA1AuthenticationProvider(OctetString phrase) : IAuthenticationProvider
{
    public byte[] PasswordToKey(byte[] password, byte[] engineId)
    {
        // SHA-1 of one megabyte of the repeated password, then SHA-1 of key + engine ID + key.
        var stream = new byte[1048576];
        for (var i = 0; i < stream.Length; i++)
        {
            stream[i] = password[i % password.Length];
        }
        var key = SHA1.HashData(stream);
        return SHA1.HashData([.. key, .. engineId, .. key]);
    }

    public byte[] ComputeHash(byte[] message, byte[] engineId) => HMACSHA1.HashData(PasswordToKey(phrase.Raw, engineId), message)[..12];
}

public sealed class AESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : IPrivacyProvider
{
    private static long salt = Random.Shared.NextInt64();

    public IAuthenticationProvider AuthenticationProvider => auth;

    public byte[] Encrypt(byte[] data, byte[] engineId, int engineBoots, int engineTime, out byte[] privacyParameters)
    {
        privacyParameters = BitConverter.GetBytes(Interlocked.Increment(ref salt));
        return Transform(data, engineId, engineBoots, engineTime, privacyParameters, true);
    }

    public byte[] Decrypt(byte[] data, byte[] engineId, int engineBoots, int engineTime, byte[] privacyParameters) =>
        Transform(data, engineId, engineBoots, engineTime, privacyParameters, false);

    private byte[] Transform(byte[] data, byte[] engineId, int engineBoots, int engineTime, byte[] privacyParameters, bool encrypt)
    {
        // RFC 3826: AES-128 in CFB-128 mode, key = first 16 bytes of the localised key, IV = boots, time, salt.
        using var aes = Aes.Create();
        aes.Key = auth.PasswordToKey(phrase.Raw, engineId)[..16];
        var iv = new byte[16];
        BinaryPrimitives.WriteInt32BigEndian(iv, engineBoots);
        BinaryPrimitives.WriteInt32BigEndian(iv.AsSpan(4), engineTime);
        privacyParameters.CopyTo(iv, 8);
        // CFB is a stream mode: fill up the last block, then cut the result back to the data's length.
        var padded = new byte[(data.Length + 15) / 16 * 16];
        data.CopyTo(padded, 0);
        var result = encrypt ? aes.EncryptCfb(padded, iv, PaddingMode.None, 128) : aes.DecryptCfb(padded, iv, PaddingMode.None, 128);
        return result[..data.Length];
    }
}

/// <summary>The users known for parsing authenticated messages; the callers register none, so only plain messages parse.</summary>
public sealed class UserRegistry
{
}
