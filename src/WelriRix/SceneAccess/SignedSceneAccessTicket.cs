namespace WelriRix.SceneAccess;

/// <summary>
/// 授权服务器签发的场景访问票据：Payload 是 <see cref="SceneAccessTicket"/> 的 JSON 文本，
/// Signature 是对 Payload 的 UTF-8 字节所做 RSA SHA-256 签名的 Base64。
/// </summary>
public sealed class SignedSceneAccessTicket
{
    public string Payload { get; set; } = string.Empty;

    public string Signature { get; set; } = string.Empty;
}
