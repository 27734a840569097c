using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Clip.Setup;

/// <summary>Signs and checks update manifests: ECDSA P-256 over SHA-256, keys in base64
/// (SubjectPublicKeyInfo public, PKCS#8 private), the same format as <see cref="NewsSigning"/>.</summary>
public static class UpdateSigning
{
    /// <summary>The publisher's update keys; its private half is not in the repository.</summary>
    public static readonly string[] TrustedKeys =
    [
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEPwaRpCskBYsvzINPzkcKfMOs4JrrckBz1Ov0CUTYMQhuBjT4O4EkR9KtPzOtW8cGkWSBflmQ1alUXD7IW0aqxg==",
    ];

    /// <summary>One extra trusted key, for tests.</summary>
    internal static string? TestKey;

    public static bool Verify(byte[] payload, byte[] signature) => NewsSigning.Verify(TrustedKeys.Append(TestKey), payload, signature);

    /// <summary>A new key pair: (base64 PKCS#8 private, base64 SubjectPublicKeyInfo public).</summary>
    public static (string Private, string Public) NewKey()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (Convert.ToBase64String(key.ExportPkcs8PrivateKey()), Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>The signed envelope the update and news readers take:
    /// {"manifest": base64 of the UTF-8 json, "signature": base64 of the signature over those bytes}.</summary>
    public static string Sign(string json, string privateKey)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        using var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKey), out _);
        return JsonSerializer.Serialize(new
        {
            manifest = Convert.ToBase64String(bytes),
            signature = Convert.ToBase64String(key.SignData(bytes, HashAlgorithmName.SHA256)),
        });
    }
}
