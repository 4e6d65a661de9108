using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace evvoVel.Services;

/// <summary>
/// Keeps the "remember login for seven days" credentials in a file under the per-user local
/// application data folder, protected with DPAPI for the current Windows account.
/// </summary>
public sealed class RememberedLoginService : IRememberedLoginService
{
    private static readonly TimeSpan RememberDuration = TimeSpan.FromDays(7);
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes(RuntimeEnvironment.RememberedLoginCredentialTarget);
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        RuntimeEnvironment.LocalDataDirectoryName, "remembered-login.bin");

    /// <summary>Returns null when nothing is stored.</summary>
    public RememberedLogin? Load()
    {
        if (!File.Exists(StorePath)) return null;
        var json = ProtectedData.Unprotect(File.ReadAllBytes(StorePath), Entropy, DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize<RememberedLogin>(json);
    }

    public void Save(string identifier, string password)
    {
        var login = new RememberedLogin
        {
            Identifier = identifier,
            Password = password,
            ExpiresAtUtc = DateTime.UtcNow.Add(RememberDuration)
        };
        var directory = Path.GetDirectoryName(StorePath);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        File.WriteAllBytes(StorePath, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(login), Entropy, DataProtectionScope.CurrentUser));
    }

    public void Clear()
    {
        if (File.Exists(StorePath)) File.Delete(StorePath);
    }
}

/// <summary>
/// A stored login; once its seven days have passed it still fills in the login form but no longer
/// signs in on its own.
/// </summary>
public sealed class RememberedLogin
{
    public string Identifier { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public DateTime ExpiresAtUtc { get; set; }
    public bool CanAutoLogin => ExpiresAtUtc > DateTime.UtcNow;
}
