using System.Text.Json;

namespace evvoVel.Services;

/// <summary>
/// 与 license.json 分开保存的试用与防回拨记录（%LOCALAPPDATA%\evvoVel\security\license-guard.json），
/// 删除 license.json 不会重新开始试用。记录本机首次运行时间、试用绑定的账号、见过的最晚时间
/// （时钟回拨检测）与已吊销的授权编号。
/// </summary>
public sealed class LocalLicenseGuard
{
    /// <summary>当前时间比记录中见过的最晚时间早出这么多，即视为时钟回拨。</summary>
    private static readonly TimeSpan RollbackTolerance = TimeSpan.FromMinutes(5);

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly object Sync = new();

    internal static readonly string GuardPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "evvoVel",
        "security",
        "license-guard.json");

    /// <summary>
    /// 读取记录（没有就以 nowUtc 为首次运行时间新建），做回拨检测并保存。试用到期时间按当前
    /// 试用天数由试用开始时间算出。
    /// </summary>
    public LicenseGuardRecord LoadOrCreate(DateTime nowUtc, int trialDays)
    {
        lock (Sync)
        {
            var record = Load() ?? new LicenseGuardRecord
            {
                FirstSeenUtc = nowUtc,
                LastSeenUtc = nowUtc,
                TrialActivatedAtUtc = nowUtc
            };
            Observe(record, nowUtc);
            record.TrialExpiresAtUtc = record.TrialActivatedAtUtc.AddDays(trialDays);
            Save(record);
            return record;
        }
    }

    /// <summary>
    /// 本机的试用只给第一个登录的账号，从该账号的注册时间起算（注册时间无效或晚于现在时从现在起算）。
    /// 已绑定其他账号时记录不变，调用方据 TrialAccountId 判断没有试用。
    /// </summary>
    public LicenseGuardRecord BindTrialToAccount(DateTime nowUtc, string accountId, DateTime accountCreatedAtUtc, int trialDays)
    {
        lock (Sync)
        {
            var record = LoadOrCreate(nowUtc, trialDays);
            if (string.IsNullOrWhiteSpace(record.TrialAccountId) && !string.IsNullOrWhiteSpace(accountId))
            {
                record.TrialAccountId = accountId.Trim();
                record.TrialActivatedAtUtc = accountCreatedAtUtc != default && accountCreatedAtUtc <= nowUtc
                    ? accountCreatedAtUtc
                    : nowUtc;
                record.TrialExpiresAtUtc = record.TrialActivatedAtUtc.AddDays(trialDays);
                Save(record);
            }

            return record;
        }
    }

    /// <summary>每次保存授权时调用：记下见过的时间，并把已吊销的授权编号加入吊销列表。</summary>
    public void UpdateFromState(LicenseGuardRecord guard, DateTime nowUtc, string? revokedLicenseId)
    {
        lock (Sync)
        {
            Observe(guard, nowUtc);
            if (!string.IsNullOrWhiteSpace(revokedLicenseId) &&
                !guard.RevokedLicenseIds.Contains(revokedLicenseId, StringComparer.OrdinalIgnoreCase))
            {
                guard.RevokedLicenseIds.Add(revokedLicenseId);
            }

            Save(guard);
        }
    }

    /// <summary>服务器在线确认授权有效后，把它从吊销列表中移除。</summary>
    public void ConfirmOnlineLicense(string licenseId, DateTime nowUtc)
    {
        lock (Sync)
        {
            var record = Load();
            if (record is null)
            {
                return;
            }

            Observe(record, nowUtc);
            record.RevokedLicenseIds.RemoveAll(id => string.Equals(id, licenseId, StringComparison.OrdinalIgnoreCase));
            Save(record);
        }
    }

    /// <summary>服务端授权校验通过后，以此时间为可信时间：清除回拨标记，见过的最晚时间重置为它。</summary>
    public void ConfirmTrustedTime(LicenseGuardRecord guard, DateTime trustedNowUtc)
    {
        lock (Sync)
        {
            guard.RollbackDetected = false;
            guard.LastSeenUtc = trustedNowUtc;
            Save(guard);
        }
    }

    /// <summary>回拨一经发现就保持，直到 ConfirmTrustedTime；否则见过的最晚时间随时间前移。</summary>
    private static void Observe(LicenseGuardRecord record, DateTime nowUtc)
    {
        if (nowUtc < record.LastSeenUtc - RollbackTolerance)
        {
            record.RollbackDetected = true;
        }
        else if (nowUtc > record.LastSeenUtc)
        {
            record.LastSeenUtc = nowUtc;
        }
    }

    private static LicenseGuardRecord? Load()
    {
        try
        {
            return File.Exists(GuardPath)
                ? JsonSerializer.Deserialize<LicenseGuardRecord>(File.ReadAllText(GuardPath), JsonOptions)
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static void Save(LicenseGuardRecord record)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(GuardPath)!);
        File.WriteAllText(GuardPath, JsonSerializer.Serialize(record, JsonOptions));
    }
}

public sealed class LicenseGuardRecord
{
    public DateTime FirstSeenUtc { get; set; }

    /// <summary>见过的最晚时间；当前时间明显早于它即为时钟回拨。</summary>
    public DateTime LastSeenUtc { get; set; }

    public bool RollbackDetected { get; set; }

    /// <summary>本机试用绑定的账号；空表示尚未绑定。</summary>
    public string TrialAccountId { get; set; } = string.Empty;

    public DateTime TrialActivatedAtUtc { get; set; }

    public DateTime TrialExpiresAtUtc { get; set; }

    public List<string> RevokedLicenseIds { get; set; } = [];
}
