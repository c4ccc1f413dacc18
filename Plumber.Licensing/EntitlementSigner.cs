/*
 * Issues and checks license entitlement tokens. Sign serializes a LicenseEntitlement to JSON and
 * base64url-encodes it. With a private key configured, it signs with ECDSA and emits a three-part
 * "2." token; otherwise it emits a two-part HMAC-SHA256 token. TryValidateSignature chooses the
 * scheme from the "2." prefix and verifies the signature before it deserializes the payload, and
 * TryValidate adds the expiry checks. Both schemes sign the base64url text rather than the raw
 * JSON bytes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Plumber.Domain.Billing;

namespace Plumber.Licensing;

public sealed class EntitlementSigner
{
    private const string EmbeddedEcdsaPublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAETVpp0MSnGymHYQu8HY2lt1Hl0uAg
FWXxOCzp8djvHbwQxUZjb+EZSWjuxVZ0UtRw8uNEoNK6Qz/WpFs1zmTowg==
-----END PUBLIC KEY-----
""";

    private const string DefaultDevSecret = "DEV-LICENSE-SECRET-PLACEHOLDER";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// HMAC key for two-part tokens, taken from DefaultDevSecret when the given secret is null or
    /// whitespace.
    /// </summary>
    private readonly byte[] secretBytes;
    /// <summary>
    /// Base64 PKCS#8 private key, where whitespace is stored as null and null makes Sign emit HMAC
    /// tokens.
    /// </summary>
    private readonly string? ecdsaPrivateKeyDerBase64;
    /// <summary>
    /// Used only to verify "2." tokens; the public constructor passes the embedded key, while the
    /// internal one accepts another.
    /// </summary>
    private readonly string ecdsaPublicKeyPem;

    public EntitlementSigner(string secret, string? ecdsaPrivateKeyDerBase64 = null)
        : this(secret, ecdsaPrivateKeyDerBase64, EmbeddedEcdsaPublicKeyPem)
    {
    }

    internal EntitlementSigner(string secret, string? ecdsaPrivateKeyDerBase64, string ecdsaPublicKeyPem)
    {
        secretBytes = System.Text.Encoding.UTF8.GetBytes(string.IsNullOrWhiteSpace(secret) ? DefaultDevSecret : secret);
        this.ecdsaPrivateKeyDerBase64 = string.IsNullOrWhiteSpace(ecdsaPrivateKeyDerBase64) ? null : ecdsaPrivateKeyDerBase64;
        this.ecdsaPublicKeyPem = ecdsaPublicKeyPem;
    }

    public string Sign(LicenseEntitlement entitlement)
    {
        var json = Base64Url(JsonSerializer.SerializeToUtf8Bytes(entitlement, JsonOptions));
        if (ecdsaPrivateKeyDerBase64 is not null)
        {
            using var ecdsa = ECDsa.Create();
            // The key is imported again on every call, and a bad base64 string or key throws here
            // instead of returning a token.
            ecdsa.ImportPkcs8PrivateKey(System.Convert.FromBase64String(ecdsaPrivateKeyDerBase64), out _);
            var signedBytes = ecdsa.SignData(
                System.Text.Encoding.UTF8.GetBytes(json),
                HashAlgorithmName.SHA256);
            return $"2.{json}.{Base64Url(signedBytes)}";
        }

        var signature = HMACSHA256.HashData(secretBytes, System.Text.Encoding.UTF8.GetBytes(json));
        return $"{json}.{Base64Url(signature)}";
    }

    public bool TryValidate(string token, DateTimeOffset nowUtc, out LicenseEntitlement? entitlement, out string error)
    {
        if (!TryValidateSignature(token, out entitlement, out error))
        {
            return false;
        }

        // Runs only after the signature has been verified; the comparisons are strict, so an
        // entitlement whose limit equals nowUtc still passes.
        if (entitlement!.ValidUntilUtc < nowUtc)
        {
            error = "License entitlement expired.";
            return false;
        }

        if (entitlement.OfflineValidUntilUtc < nowUtc)
        {
            error = "License offline grace expired.";
            return false;
        }

        return true;
    }

    public bool TryValidateSignature(string token, out LicenseEntitlement? entitlement, out string error)
    {
        entitlement = null;
        error = string.Empty;

        string payload;
        if (IsV2(token))
        {
            var parts = token.Split('.');
            // Requires exactly a version, a payload and a signature segment, with a one-character
            // version that IsV2 has already fixed as "2".
            if (parts.Length != 3 || parts[0].Length != 1)
            {
                error = "License token format is invalid.";
                return false;
            }

            payload = parts[1];
            try
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportFromPem(ecdsaPublicKeyPem);
                // A malformed signature segment makes Base64UrlDecode throw FormatException, which
                // the catch below reports as an invalid signature.
                var signedBytes = Base64UrlDecode(parts[2]);
                if (!ecdsa.VerifyData(
                        System.Text.Encoding.UTF8.GetBytes(payload),
                        signedBytes,
                        HashAlgorithmName.SHA256))
                {
                    error = "License signature is invalid.";
                    return false;
                }
            }
            catch (FormatException)
            {
                error = "License signature is invalid.";
                return false;
            }
            catch (CryptographicException)
            {
                error = "License signature is invalid.";
                return false;
            }
        }
        else
        {
            // With at most two parts, any further dots stay in the signature segment, which then
            // fails the comparison.
            var parts = token.Split('.', 2);
            if (parts.Length != 2)
            {
                error = "License token format is invalid.";
                return false;
            }

            payload = parts[0];
            // Compares base64url text: a 32-byte HMAC gives 44 base64 characters, and 43 remain
            // after the one pad is trimmed; FixedTimeEquals returns false when the lengths differ.
            var expected = Base64Url(HMACSHA256.HashData(secretBytes, System.Text.Encoding.UTF8.GetBytes(parts[0])));
            if (!CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.UTF8.GetBytes(expected),
                    System.Text.Encoding.UTF8.GetBytes(parts[1])))
            {
                error = "License signature is invalid.";
                return false;
            }
        }

        try
        {
            // Base64url decode errors and JSON errors are both reported as an invalid payload.
            entitlement = JsonSerializer.Deserialize<LicenseEntitlement>(Base64UrlDecode(payload), JsonOptions);
        }
        catch (JsonException)
        {
            error = "License payload is invalid.";
            return false;
        }
        catch (FormatException)
        {
            error = "License payload is invalid.";
            return false;
        }

        // A payload holding JSON null deserializes to null without throwing.
        if (entitlement is null)
        {
            error = "License payload is empty.";
            return false;
        }

        return true;
    }

    private static bool IsV2(string token)
    {
        return token.StartsWith("2.", StringComparison.Ordinal);
    }

    private static string Base64Url(byte[] bytes)
    {
        return System.Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static byte[] Base64UrlDecode(string value)
    {
        var base64 = value.Replace('-', '+').Replace('_', '/');
        // Restores the padding from the length: 22 characters leave remainder 2, get "==" and
        // reach 24; no byte count encodes to remainder 1, so that case is rejected.
        var padding = (base64.Length % 4) switch
        {
            2 => "==",
            3 => "=",
            0 => string.Empty,
            _ => throw new FormatException("Invalid base64url length.")
        };

        return System.Convert.FromBase64String(base64 + padding);
    }
}
