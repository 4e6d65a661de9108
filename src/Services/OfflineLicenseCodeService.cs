using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using evvoVel.Models;

namespace evvoVel.Services;

/// <summary>
/// 离线激活码："WRXOFF-" 前缀加上签名授权（SignedLicense）JSON 的 Base64url（无填充）。
/// 这里只解出授权；它的签名与本机绑定由 LicenseService.SaveServerLicense 像在线授权一样校验。
/// </summary>
public static class OfflineLicenseCodeService
{
    private const string Prefix = "WRXOFF-";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public static bool LooksLikeOfflineCode(string activationCode)
        => activationCode.Trim().StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

    public static bool TryRead(string activationCode, out SignedLicense? license, out string error)
    {
        license = null;
        error = string.Empty;
        // 复制粘贴时夹带的空白与换行都去掉；Base64url 区分大小写，所以正文不做大小写转换。
        var body = string.Concat(activationCode.Trim()[Prefix.Length..].Where(c => !char.IsWhiteSpace(c)));
        try
        {
            var base64 = body.Replace('-', '+').Replace('_', '/');
            base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
            license = JsonSerializer.Deserialize<SignedLicense>(Encoding.UTF8.GetString(Convert.FromBase64String(base64)), JsonOptions);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException)
        {
            license = null;
        }

        if (license is null || string.IsNullOrWhiteSpace(license.LicenseId) || string.IsNullOrWhiteSpace(license.Signature))
        {
            license = null;
            error = "离线激活码格式无效，请检查是否完整复制。";
            return false;
        }

        return true;
    }
}
