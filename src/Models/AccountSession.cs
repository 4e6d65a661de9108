/*
 * Carries a login session's token, UTC expiry and account, plus the outcome of an account
 * operation with an optional session.
 */
namespace evvoVel.Models;

public sealed class AccountSession
{
    public string Token { get; set; } = string.Empty;
    public DateTime ExpiresAtUtc { get; set; }
    public UserAccount Account { get; set; } = new();

    /// <summary>
    /// Expiry is exclusive: an ExpiresAtUtc equal to utcNow already counts as invalid.
    /// </summary>
    public bool IsValid(DateTime utcNow)
    {
        return !string.IsNullOrWhiteSpace(Token) && ExpiresAtUtc > utcNow;
    }
}

public sealed class AccountOperationResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public AccountSession? Session { get; init; }
}
