/*
 * Announcement data for the login page, with two checks a caller can combine. IsActive covers
 * entries that are enabled, published, unexpired and not empty, and MatchesAudience handles the
 * all versus new-user audience.
 */
using System.Text.Json.Serialization;

namespace evvoVel.Models;

/// <summary>
/// 登录页前端公告响应模型。
/// </summary>
public sealed class ClientAnnouncement
{
    public const string AudienceAll = "all";
    public const string AudienceNewUser = "newUser";

    public string Id { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Content { get; set; } = string.Empty;

    public string ButtonText { get; set; } = string.Empty;

    public string ButtonUrl { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    public DateTimeOffset? PublishedAt { get; set; }

    public DateTimeOffset? ExpiresAt { get; set; }

    /// <summary>
    /// 公告投放对象。
    /// all 表示所有用户可见，newUser 表示仅指定天数内创建的账户可见。
    /// </summary>
    public string Audience { get; set; } = AudienceAll;

    /// <summary>
    /// 新用户公告可见天数。
    /// 账户创建时间 + 天数后退出新用户公告范围。
    /// </summary>
    public int NewUserDays { get; set; } = 7;

    [JsonIgnore]
    public bool IsNewUserAudience =>
        string.Equals(Audience, AudienceNewUser, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Falls back to 7 when NewUserDays is outside 1 to 3650, so 0 or 5000 give 7 and 30 gives 30.
    /// </summary>
    [JsonIgnore]
    public int NormalizedNewUserDays =>
        NewUserDays is > 0 and <= 3650 ? NewUserDays : 7;

    /// <summary>
    /// Any audience other than newUser, compared without regard to case, matches everyone; a
    /// new-user announcement needs a known creation time.
    /// </summary>
    public bool MatchesAudience(DateTimeOffset now, DateTimeOffset? accountCreatedAtUtc)
    {
        if (!IsNewUserAudience)
        {
            return true;
        }

        if (accountCreatedAtUtc is null)
        {
            return false;
        }

        var endsAt = accountCreatedAtUtc.Value.AddDays(NormalizedNewUserDays);
        // The window is inclusive at both ends: an account created at day 0 with 7 days still
        // matches at day 7, and a creation time later than now does not match.
        return accountCreatedAtUtc.Value <= now && now <= endsAt;
    }

    /// <summary>
    /// Needs a non-blank Id and at least one of Title or Content; PublishedAt is inclusive, while
    /// ExpiresAt is exclusive.
    /// </summary>
    public bool IsActive(DateTimeOffset now)
    {
        return Enabled
               && !string.IsNullOrWhiteSpace(Id)
               && (PublishedAt is null || PublishedAt.Value <= now)
               && (ExpiresAt is null || ExpiresAt.Value > now)
               && (!string.IsNullOrWhiteSpace(Title) || !string.IsNullOrWhiteSpace(Content));
    }
}
