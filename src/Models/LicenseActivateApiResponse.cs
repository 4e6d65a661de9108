namespace evvoVel.Models;

/// <summary>
/// 激活接口响应模型。
/// 激活成功返回 success + license；激活失败返回 success=false 的错误信息。
/// </summary>
public sealed class LicenseActivateApiResponse
{
    public bool Success { get; set; }

    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Null when activation failed.
    /// </summary>
    public SignedLicense? License { get; set; }
}
