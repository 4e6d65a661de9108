/*
 * Counts successful imports per account for the current local day and stores the counts in a JSON
 * file. A record whose date is not today counts as zero and is replaced on the next recorded
 * import, so counts reset daily without a cleanup step. Public methods lock a shared object and
 * read state through a cache that is loaded from disk once per instance.
 */
using System.IO;
using System.Text.Json;

namespace evvoVel.Services;

/// <summary>按账号与本地日期在本地记录试用期每日成功导入次数。</summary>
public sealed class TrialImportUsageService
{
    /// <summary>
    /// Indented output keeps the stored JSON readable; the same options are used for reading it.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly string DefaultUsagePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "evvoVel",
        "trial-import-usage.json");

    private readonly string _usagePath;
    private readonly Func<DateTime> _localNowProvider;
    /// <summary>
    /// Loaded lazily by Load and replaced by Save; after the first load the file is not read again
    /// by this instance.
    /// </summary>
    private TrialImportUsageState? _cachedState;
    /// <summary>
    /// Serializes reads and writes to the cache and file within this instance.
    /// </summary>
    private readonly object _sync = new();

    public TrialImportUsageService(string? usagePath = null, Func<DateTime>? localNowProvider = null)
    {
        _usagePath = string.IsNullOrWhiteSpace(usagePath) ? DefaultUsagePath : usagePath;
        _localNowProvider = localNowProvider ?? (() => DateTime.Now);
    }

    public int GetSuccessfulImportCount(string? accountId)
    {
        lock (_sync)
        {
            var state = Load();
            var key = NormalizeAccountKey(accountId);
            var today = GetLocalDateKey();
            return state.Accounts.TryGetValue(key, out var record) && string.Equals(record.LocalDate, today, StringComparison.Ordinal)
                ? Math.Max(0, record.SuccessfulImports)
                : 0;
        }
    }

    /// <summary>
    /// Example: limit 5 and 2 imports today gives 3; a negative limit counts as 0.
    /// </summary>
    public int GetRemainingImportCount(string? accountId, int dailyLimit)
        => Math.Max(0, Math.Max(0, dailyLimit) - GetSuccessfulImportCount(accountId));

    /// <summary>
    /// Returns the number of imports left after this one is recorded.
    /// </summary>
    public int RecordSuccessfulImport(string? accountId, int dailyLimit)
    {
        lock (_sync)
        {
            var state = Load();
            var key = NormalizeAccountKey(accountId);
            var today = GetLocalDateKey();
            if (!state.Accounts.TryGetValue(key, out var record) || !string.Equals(record.LocalDate, today, StringComparison.Ordinal))
            {
                record = new TrialImportUsageRecord { LocalDate = today };
                state.Accounts[key] = record;
            }

            // The count is capped at the limit: with limit 3 and a count of 3 it stays 3, and the
            // method returns 0.
            record.SuccessfulImports = Math.Min(Math.Max(0, dailyLimit), Math.Max(0, record.SuccessfulImports) + 1);
            Save(state);
            return Math.Max(0, Math.Max(0, dailyLimit) - record.SuccessfulImports);
        }
    }

    private TrialImportUsageState Load()
    {
        if (_cachedState is not null)
        {
            return _cachedState;
        }

        try
        {
            if (!File.Exists(_usagePath))
            {
                _cachedState = new TrialImportUsageState();
                return _cachedState;
            }

            var text = File.ReadAllText(_usagePath);
            _cachedState = JsonSerializer.Deserialize<TrialImportUsageState>(text, JsonOptions) ?? new TrialImportUsageState();
        }
        catch
        {
            // An unreadable or corrupt file yields an empty state, so counts restart at zero until
            // the next Save overwrites the file.
            _cachedState = new TrialImportUsageState();
        }

        return _cachedState;
    }

    /// <summary>
    /// Creates the parent folder if needed, writes the whole state, and then caches it.
    /// </summary>
    private void Save(TrialImportUsageState state)
    {
        var dir = Path.GetDirectoryName(_usagePath);
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }

        File.WriteAllText(_usagePath, JsonSerializer.Serialize(state, JsonOptions));
        _cachedState = state;
    }

    /// <summary>
    /// The date comes from the injected clock, so tests can simulate a change of day.
    /// </summary>
    private string GetLocalDateKey() => _localNowProvider().Date.ToString("yyyy-MM-dd");

    /// <summary>
    /// Blank IDs share one "LOCAL-TRIAL" bucket; other IDs are trimmed and uppercased so case and
    /// spacing variants map to the same key.
    /// </summary>
    private static string NormalizeAccountKey(string? accountId)
    {
        return string.IsNullOrWhiteSpace(accountId)
            ? "LOCAL-TRIAL"
            : accountId.Trim().ToUpperInvariant();
    }
}

public sealed class TrialImportUsageState
{
    public Dictionary<string, TrialImportUsageRecord> Accounts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class TrialImportUsageRecord
{
    public int SuccessfulImports { get; set; }
    public string LocalDate { get; set; } = string.Empty;
}
