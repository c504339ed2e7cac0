/*
 * Checks the hashing, Base64 and request-encryption helpers against fixed values and round trips.
 */
using System.Security.Cryptography;
using LanleRex.Utils;

namespace ElleVex.Tests;

public class UtilsTests
{
    [Fact]
    public void Md5LeavesAnMd5HexAsItIs()
    {
        var hash = Hasher.GetMD5HexString("Demo#2026");
        // The MD5 helper returns 32 lowercase hex characters, and an input that is already such a
        // hex string comes back unchanged.
        Assert.Matches("^[0-9a-f]{32}$", hash);
        Assert.Equal(hash, Hasher.GetMD5HexString(hash));
        Assert.Equal("", Hasher.GetMD5HexString(""));
    }

    [Fact]
    public void ShaHmacAndBase64GiveTheKnownValues()
    {
        // The SHA-256 helper returns uppercase hex, while the HMAC helper returns lowercase hex.
        Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", Hasher.GetSHA256HexString("abc"));
        // RFC 4231 test case 2
        Assert.Equal("5bdcc146bf60754e6a042426089575c75a003f089d2739839dec58b964ec3843",
            Hasher.GetHmacSha256("what do ya want for nothing?", "Jefe"));
        // A round trip through Base64 keeps non-ASCII letters intact.
        Assert.Equal("Română", Hasher.Base64Decode(Hasher.Base64Encode("Română")));
    }

    [Fact]
    public void KeysMadeForTheSignerComeBackThroughRsaAesAndHmac()
    {
        using var rsa = RSA.Create(2048);
        var keys = RandomNumberGenerator.GetBytes(80);
        var encryptedKeys = Convert.ToBase64String(rsa.Encrypt(keys, RSAEncryptionPadding.OaepSHA256));

        // The keys are encrypted with OAEP SHA-256 padding, and DecryptRSA must recover the same
        // bytes using the PKCS#1 private key passed as Base64.
        var clientKeys = HttpSecurity.DecryptRSA(encryptedKeys, Convert.ToBase64String(rsa.ExportRSAPrivateKey()));
        Assert.Equal(keys, clientKeys);

        // The 80 bytes are split into 32 for the AES key, 16 for the IV and the remaining 32 for
        // the HMAC key.
        var aesKey = keys[..32];
        var iv = keys[32..48];
        var hmacKey = keys[48..];
        var body = HttpSecurity.EncryptAES("{\"DataToSign\":[\"a|1\"]}", aesKey, iv);
        Assert.Equal("{\"DataToSign\":[\"a|1\"]}", HttpSecurity.DecryptAES(body, aesKey, iv));

        var mac = HttpSecurity.ComputeHmac(body, hmacKey);
        Assert.True(HttpSecurity.VerifyHmac(body, mac, hmacKey));
        // Any change to the body, such as one appended character, must fail HMAC verification.
        Assert.False(HttpSecurity.VerifyHmac(body + "x", mac, hmacKey));
    }
}
