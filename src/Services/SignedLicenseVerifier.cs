/*
 * Checks a license's signature against text rebuilt from its fields, so changing any covered field
 * makes the check fail. The first Verify builds the canonical text, strips any short-form prefix,
 * decodes the Base64 signature and checks it with the given PEM key. The LicenseState overload
 * rebuilds a SignedLicense from the stored fields, with a fixed product name, and routes through
 * the first. Any missing input or parsing or cryptographic failure yields false rather than an
 * exception.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using evvoVel.Models;

namespace evvoVel.Services;

/// <summary>
/// 校验授权服务器签发的授权：RSA（PKCS#1 v1.5）+ SHA-256，公钥为服务器的 PEM，与场景访问票据相同。
/// 签名覆盖 <see cref="BuildCanonicalText"/> 的 UTF-8 字节；Signature 为 Base64，离线短码签发的授权带
/// "SHORT:" 前缀。没有有效签名的授权一律不通过。
/// </summary>
public sealed class SignedLicenseVerifier
{
    /// <summary>
    /// Adding or removing this prefix also switches the FULL/SHORT line of the signed text, so a
    /// signature verifies only in the form it was issued in.
    /// </summary>
    private const string ShortSignaturePrefix = "SHORT:";

    public bool Verify(SignedLicense license, string? signingPublicKeyPem)
    {
        var signature = license.Signature;
        // No key or no signature means the check fails without any cryptographic work.
        if (string.IsNullOrWhiteSpace(signingPublicKeyPem) || string.IsNullOrWhiteSpace(signature))
        {
            return false;
        }

        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(signingPublicKeyPem);
            // E.g. "SHORT:QUJD" decodes "QUJD"; the prefix is matched regardless of case.
            var signatureBytes = Convert.FromBase64String(
                IsShortSignature(signature) ? signature[ShortSignaturePrefix.Length..] : signature);
            return rsa.VerifyData(
                Encoding.UTF8.GetBytes(BuildCanonicalText(license)),
                signatureBytes,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException or FormatException)
        {
            // A malformed PEM, bad Base64 or failed RSA import ends as false; other exception
            // types propagate.
            return false;
        }
    }

    /// <summary>
    /// 用保存的公钥重新校验 license.json 中的授权。本地状态不存产品名：它只经由要求产品为
    /// "WelriRix" 的路径写入；签发时间存在 ActivatedAtUtc。
    /// </summary>
    public bool Verify(LicenseState state)
        => Verify(new SignedLicense
        {
            LicenseId = state.LicenseId,
            CustomerId = state.CustomerId,
            Product = "WelriRix",
            Plan = state.Plan,
            IssuedAtUtc = state.ActivatedAtUtc,
            ExpiresAtUtc = state.ExpiresAtUtc,
            MachineHash = state.MachineHash,
            MaxDevices = state.MaxDevices,
            Features = state.Features,
            Signature = state.Signature,
            IsOfflineAuthorization = state.IsOfflineAuthorization,
            OfflineAuthorizedUntilUtc = state.OfflineAuthorizedUntilUtc,
            IsRevoked = state.IsRevoked,
            RevokedAtUtc = state.RevokedAtUtc
        }, state.SigningPublicKeyPem);

    /// <summary>
    /// 规范文本：下列各项按顺序各占一行，以 "\n" 连接，末尾无换行：
    /// "WelriRix.License.v1"、签名类型（Signature 以 "SHORT:" 开头为 "SHORT"，否则 "FULL"）、LicenseId、
    /// CustomerId、产品名（大写）、Plan 名称（Trial/Monthly/Yearly）、IssuedAtUtc、ExpiresAtUtc、
    /// MachineHash、MaxDevices、Features（以 "," 连接）、IsOfflineAuthorization（true/false）、
    /// OfflineAuthorizedUntilUtc、IsRevoked（true/false）、RevokedAtUtc。
    /// 时间为 UTC，格式 yyyy-MM-ddTHH:mm:ss.fffffffZ；没有的时间写空串。
    /// </summary>
    internal static string BuildCanonicalText(SignedLicense license)
        => string.Join('\n',
            "WelriRix.License.v1",
            IsShortSignature(license.Signature) ? "SHORT" : "FULL",
            license.LicenseId,
            license.CustomerId,
            license.Product?.ToUpperInvariant(),
            license.Plan.ToString(),
            FormatUtc(license.IssuedAtUtc),
            FormatUtc(license.ExpiresAtUtc),
            license.MachineHash,
            license.MaxDevices.ToString(CultureInfo.InvariantCulture),
            string.Join(',', license.Features ?? []),
            license.IsOfflineAuthorization ? "true" : "false",
            FormatUtc(license.OfflineAuthorizedUntilUtc),
            license.IsRevoked ? "true" : "false",
            FormatUtc(license.RevokedAtUtc));

    private static bool IsShortSignature(string? signature)
        => signature?.StartsWith(ShortSignaturePrefix, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Local times are converted to UTC, while Utc and Unspecified values are written as they
    /// stand, so Unspecified is treated as UTC; the seven fraction digits keep full tick precision.
    /// </summary>
    private static string FormatUtc(DateTime? value)
        => value is not { } time
            ? string.Empty
            : (time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time)
                .ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
}
