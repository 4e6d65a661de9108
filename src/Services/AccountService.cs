/*
 * Handles user accounts either through a remote account server over HTTP or, when the server URL
 * is a loopback address, through a JSON file of locally stored accounts with PBKDF2-hashed
 * passwords. Successful login, registration and profile refreshes write an AccountSession to a
 * per-user session file. LoadSession reads that file back, and LogoutAsync deletes it. Locally
 * created sessions carry a token starting with "local:", and the profile, password and
 * support-ticket calls check that prefix to choose the local path or skip the server. Every remote
 * call except ticket creation catches its exceptions and reports failure as a result object, null,
 * an empty list or false.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using evvoVel.Models;

namespace evvoVel.Services;

public sealed class AccountService : IAccountService {
    /// <summary>
    /// Iteration count for local password hashes. It is not stored with each record, so changing it
    /// makes VerifyPassword reject every existing local password.
    /// </summary>
    private const int PasswordHashIterations = 120000;
    /// <summary>
    /// Shared by every request, response and file read or write. Case-insensitive names let server
    /// payloads bind whatever their casing, and indented output keeps the two local JSON files
    /// readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    /// <summary>
    /// The session file and the local account file sit in the same per-user folder, which
    /// SaveSession and SaveLocalAccounts create on first write.
    /// </summary>
    private static readonly string SessionPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "evvoVel", "account-session.json");
    private static readonly string LocalAccountsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "evvoVel", "local-accounts.json");

    /// <summary>
    /// Returns the saved session only when the file exists and parses, no remembered-login setting
    /// forbids auto-login, and the session is still valid at the current UTC time. Any exception
    /// yields null, and a rejected file is left on disk.
    /// </summary>
    public AccountSession? LoadSession() {
        try {
            if (!File.Exists(SessionPath)) return null;
            var session = JsonSerializer.Deserialize<AccountSession>(File.ReadAllText(SessionPath), JsonOptions);
            // A missing remembered-login record does not block the session; only a record whose
            // CanAutoLogin is false does.
            var remembered = new RememberedLoginService().Load();
            if (remembered is not null && !remembered.CanAutoLogin) return null;
            // Comparing with true folds a null deserialization result into the rejected case.
            return session?.IsValid(DateTime.UtcNow) == true ? session : null;
        } catch {
            return null;
        }
    }

    /// <summary>
    /// With a loopback URL the email verification code is dropped, because local registration does
    /// not use it. Remotely the fields are posted with a fixed client type and the entry assembly's
    /// version, which is null when there is no entry assembly or version.
    /// </summary>
    public Task<AccountOperationResult> RegisterAsync(
        string serverUrl,
        string userName,
        string email,
        string phone,
        string password,
        string invitationCode,
        string emailVerificationCode,
        CancellationToken cancellationToken = default) {
        if (ShouldUseLocalAccountStore(serverUrl))
            return RegisterLocalAsync(userName, email, phone, password, invitationCode, cancellationToken);
        return SendAuthAsync(serverUrl, "api/accounts/register", new {
            userName,
            email,
            phone,
            password,
            invitationCode,
            emailVerificationCode,
            clientType = "CLIENT",
            appVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
        }, cancellationToken);
    }

    /// <summary>
    /// In local mode this reports success without contacting anything.
    /// </summary>
    public Task<AccountOperationResult> RequestRegistrationEmailCodeAsync(string serverUrl, string email, CancellationToken cancellationToken = default) {
        if (ShouldUseLocalAccountStore(serverUrl))
            return Task.FromResult(new AccountOperationResult { Success = true, Message = "本地测试模式无需邮箱验证码。" });
        // The server's email verification code is later passed back through RegisterAsync as
        // emailVerificationCode.
        return SendAccountOperationAsync(serverUrl, "api/accounts/registration-code/request", new { email }, cancellationToken);
    }

    public Task<InvitationCodeValidationResult> ValidateInvitationCodeAsync(string serverUrl, string invitationCode, CancellationToken cancellationToken = default) {
        if (ShouldUseLocalAccountStore(serverUrl))
            return Task.FromResult(ValidateLocalInvitationCode(invitationCode));
        return ValidateRemoteInvitationCodeAsync(serverUrl, invitationCode, cancellationToken);
    }

    /// <summary>
    /// Locally the identifier may be an email or a user name. Remotely it is sent unchanged for the
    /// server to interpret.
    /// </summary>
    public Task<AccountOperationResult> LoginAsync(string serverUrl, string identifier, string password, CancellationToken cancellationToken = default) {
        if (ShouldUseLocalAccountStore(serverUrl))
            return LoginLocalAsync(identifier, password, cancellationToken);
        return SendAuthAsync(serverUrl, "api/accounts/login", new { identifier, password }, cancellationToken);
    }

    /// <summary>
    /// Neither password-reset call has a loopback branch, so with a loopback URL the request is
    /// still posted to that address.
    /// </summary>
    public Task<AccountOperationResult> RequestPasswordResetCodeAsync(string serverUrl, string email, CancellationToken cancellationToken = default) =>
        SendAccountOperationAsync(serverUrl, "api/accounts/password-reset/request", new { email }, cancellationToken);

    public Task<AccountOperationResult> ResetPasswordAsync(string serverUrl, string email, string code, string newPassword, CancellationToken cancellationToken = default) =>
        SendAccountOperationAsync(serverUrl, "api/accounts/password-reset/confirm", new { email, code, newPassword }, cancellationToken);

    /// <summary>
    /// On success the server's account replaces session.Account in the caller's object, and the
    /// session is saved again. Token and expiry stay as they were.
    /// </summary>
    public async Task<AccountOperationResult> RefreshProfileAsync(string serverUrl, AccountSession session, CancellationToken cancellationToken = default) {
        if (IsLocalSession(session)) return RefreshLocalProfile(session);
        try {
            using var client = CreateClient(serverUrl, session.Token);
            using var response = await client.GetAsync("api/accounts/me", cancellationToken);
            // A non-success status returns before the body is read. A 401 gets its own message so
            // the user is told to sign in again, and any other status gets a generic sync failure.
            if (!response.IsSuccessStatusCode) return new AccountOperationResult {
                Success = false,
                Message = response.StatusCode == HttpStatusCode.Unauthorized ? "登录已过期，请重新登录。" : "无法同步账号信息。"
            };
            // A JSON literal null body gives a null account, which is handled separately from a
            // transport failure.
            var account = await response.Content.ReadFromJsonAsync<UserAccount>(JsonOptions, cancellationToken);
            if (account is null) return new AccountOperationResult { Success = false, Message = "账号服务器返回为空。" };
            session.Account = account;
            SaveSession(session);
            return new AccountOperationResult { Success = true, Message = "账号信息已同步。", Session = session };
        } catch (Exception ex) {
            return new AccountOperationResult { Success = false, Message = "无法连接账号服务器：" + ex.Message };
        }
    }

    /// <summary>
    /// Succeeds only when the payload reports success and carries the updated account. That account
    /// replaces session.Account and is saved.
    /// </summary>
    public async Task<AccountOperationResult> UpdateProfileAsync(string serverUrl, AccountSession session, string userName, string email, string phone, CancellationToken cancellationToken = default) {
        if (IsLocalSession(session)) return UpdateLocalProfile(session, userName, email, phone);
        try {
            using var client = CreateClient(serverUrl, session.Token);
            using var response = await client.PutAsJsonAsync("api/accounts/me", new { userName, email, phone }, JsonOptions, cancellationToken);
            var payload = await ReadPayloadAsync<AccountProfileUpdatePayload>(response, cancellationToken);
            // Example: a 400 with a JSON body carrying success false and a message shows that
            // message. A 401 whose body is empty reads as a null payload, so the expired-login
            // text is shown.
            if (payload?.Success != true || payload.Account is null) return new AccountOperationResult {
                Success = false,
                Message = payload?.Message ?? (response.StatusCode == HttpStatusCode.Unauthorized ? "登录已过期，请重新登录。" : "个人资料保存失败。")
            };
            session.Account = payload.Account;
            SaveSession(session);
            return new AccountOperationResult { Success = true, Message = payload.Message, Session = session };
        } catch (Exception ex) {
            return new AccountOperationResult { Success = false, Message = "无法连接账号服务器：" + ex.Message };
        }
    }

    /// <summary>
    /// On success the same session object is returned unchanged and the session file is not
    /// rewritten, so the current token stays in use.
    /// </summary>
    public async Task<AccountOperationResult> ChangePasswordAsync(string serverUrl, AccountSession session, string currentPassword, string newPassword, CancellationToken cancellationToken = default) {
        if (IsLocalSession(session)) return ChangeLocalPassword(session, currentPassword, newPassword);
        try {
            using var client = CreateClient(serverUrl, session.Token);
            using var response = await client.PutAsJsonAsync(
                "api/accounts/password",
                new { currentPassword, newPassword },
                JsonOptions,
                cancellationToken);
            var payload = await ReadPayloadAsync<AccountOperationPayload>(response, cancellationToken);
            return new AccountOperationResult {
                Success = payload?.Success ?? false,
                Message = payload?.Message ?? (response.StatusCode == HttpStatusCode.Unauthorized ? "登录已过期，请重新登录。" : "密码修改失败。"),
                Session = payload?.Success == true ? session : null
            };
        } catch (Exception ex) {
            return new AccountOperationResult { Success = false, Message = "无法连接账号服务器：" + ex.Message };
        }
    }

    /// <summary>
    /// The local session file is deleted before any network call, so sign-out takes effect even
    /// when the server is unreachable. The server's response is ignored, and local sessions never
    /// contact a server.
    /// </summary>
    public async Task LogoutAsync(string serverUrl, AccountSession? session, CancellationToken cancellationToken = default) {
        DeleteStoredSession();
        try {
            if (session is not null && !IsLocalSession(session)) {
                using var client = CreateClient(serverUrl, session.Token);
                await client.PostAsync("api/accounts/logout", null, cancellationToken);
            }
        } catch {
            // Clearing the desktop token is sufficient when the server is offline.
        }
    }

    /// <summary>
    /// Local sessions and any failure both give an empty list. A null JSON body is also turned into
    /// an empty list.
    /// </summary>
    public async Task<IReadOnlyList<SupportTicketSummary>> ListSupportTicketsAsync(string serverUrl, AccountSession session, CancellationToken cancellationToken = default) {
        if (IsLocalSession(session)) return Array.Empty<SupportTicketSummary>();
        try {
            using var client = CreateClient(serverUrl, session.Token);
            return await client.GetFromJsonAsync<List<SupportTicketSummary>>("api/account/tickets", JsonOptions, cancellationToken) ?? [];
        } catch { return Array.Empty<SupportTicketSummary>(); }
    }

    /// <summary>
    /// Same pattern as the ticket list: an empty list for local sessions, failures and null bodies.
    /// </summary>
    public async Task<IReadOnlyList<AccountOrderSummary>> ListAccountOrdersAsync(string serverUrl, AccountSession session, CancellationToken cancellationToken = default) {
        if (IsLocalSession(session)) return Array.Empty<AccountOrderSummary>();
        try {
            using var client = CreateClient(serverUrl, session.Token);
            return await client.GetFromJsonAsync<List<AccountOrderSummary>>("api/account/orders", JsonOptions, cancellationToken) ?? [];
        } catch { return Array.Empty<AccountOrderSummary>(); }
    }

    /// <summary>
    /// A blank id returns null without a request. Escaping keeps characters such as '/' in the id
    /// inside a single path segment.
    /// </summary>
    public async Task<SupportTicket?> GetSupportTicketAsync(string serverUrl, AccountSession session, string ticketId, CancellationToken cancellationToken = default) {
        if (IsLocalSession(session) || string.IsNullOrWhiteSpace(ticketId)) return null;
        try {
            using var client = CreateClient(serverUrl, session.Token);
            var response = await client.GetAsync("api/account/tickets/" + Uri.EscapeDataString(ticketId), cancellationToken);
            return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<SupportTicket>(JsonOptions, cancellationToken) : null;
        } catch { return null; }
    }

    /// <summary>
    /// Unlike the other ticket calls, this method throws InvalidOperationException with a
    /// user-facing message on failure, so callers must catch it. A local session returns null
    /// instead.
    /// </summary>
    public async Task<SupportTicket?> CreateSupportTicketAsync(string serverUrl, AccountSession session, string subject, string category, string priority, string description, CancellationToken cancellationToken = default)
    {
        if (IsLocalSession(session)) return null;
        using var client = CreateClient(serverUrl, session.Token);
        HttpResponseMessage response;
        try
        {
            response = await client.PostAsJsonAsync("api/account/tickets", new { subject, category, priority, description }, JsonOptions, cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException("无法连接工单服务，请检查网络连接。", ex);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new InvalidOperationException("工单服务响应超时，请稍后重试。", ex);
        }
        // The server's own error message is preferred. Otherwise the status code is shown, for
        // example a 503 yields text containing "HTTP 503".
        if (!response.IsSuccessStatusCode)
        {
            var serverMessage = await ReadApiErrorMessageAsync(response, cancellationToken);
            throw new InvalidOperationException(serverMessage ?? $"工单服务暂不可用（HTTP {(int)response.StatusCode}）。");
        }
        return await response.Content.ReadFromJsonAsync<SupportTicket>(JsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("工单服务返回的数据无效，请稍后重试。");
    }

    /// <summary>
    /// Reads a body that has a message field. A blank message or any exception, including
    /// unparseable JSON, gives null so the caller falls back to its status-code text.
    /// </summary>
    private static async Task<string?> ReadApiErrorMessageAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var payload = await response.Content.ReadFromJsonAsync<ApiMessage>(JsonOptions, cancellationToken);
            return string.IsNullOrWhiteSpace(payload?.Message) ? null : payload.Message.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// An empty or non-JSON body reads as null, so callers fall back to their status-code text
    /// instead of reporting that the server cannot be reached.
    /// </summary>
    private static async Task<T?> ReadPayloadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken) where T : class {
        // Only JsonException is caught here. Network errors and cancellation propagate to the
        // caller's catch, which reports a connection failure.
        try {
            return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken);
        } catch (JsonException) {
            return null;
        }
    }

    /// <summary>
    /// Returns the updated ticket from the server, or null for local sessions, non-success statuses
    /// and any exception.
    /// </summary>
    public async Task<SupportTicket?> ReplySupportTicketAsync(string serverUrl, AccountSession session, string ticketId, string message, CancellationToken cancellationToken = default) {
        if (IsLocalSession(session)) return null;
        try {
            using var client = CreateClient(serverUrl, session.Token);
            var response = await client.PostAsJsonAsync("api/account/tickets/" + Uri.EscapeDataString(ticketId) + "/messages", new { message }, JsonOptions, cancellationToken);
            return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<SupportTicket>(JsonOptions, cancellationToken) : null;
        } catch { return null; }
    }

    /// <summary>
    /// The file's existence is checked before any request. It is then sent as multipart form data
    /// in a field named "file", under its original file name and a generic binary content type.
    /// </summary>
    public async Task<SupportTicketAttachment?> UploadSupportTicketAttachmentAsync(string serverUrl, AccountSession session, string ticketId, string filePath, CancellationToken cancellationToken = default) {
        if (IsLocalSession(session) || string.IsNullOrWhiteSpace(ticketId) || string.IsNullOrWhiteSpace(filePath) || !System.IO.File.Exists(filePath)) return null;
        try {
            using var client = CreateClient(serverUrl, session.Token);
            // The using declarations dispose in reverse order, so the file stream stays open until
            // the request has been sent and the response read.
            await using var stream = System.IO.File.OpenRead(filePath);
            using var content = new MultipartFormDataContent();
            using var fileContent = new StreamContent(stream);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            content.Add(fileContent, "file", System.IO.Path.GetFileName(filePath));
            var response = await client.PostAsync("api/account/tickets/" + Uri.EscapeDataString(ticketId) + "/attachments", content, cancellationToken);
            return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<SupportTicketAttachment>(JsonOptions, cancellationToken) : null;
        } catch { return null; }
    }

    /// <summary>
    /// True only for a success status. Local sessions and any exception give false.
    /// </summary>
    public async Task<bool> CloseSupportTicketAsync(string serverUrl, AccountSession session, string ticketId, CancellationToken cancellationToken = default) {
        if (IsLocalSession(session)) return false;
        try {
            using var client = CreateClient(serverUrl, session.Token);
            return (await client.PostAsync("api/account/tickets/" + Uri.EscapeDataString(ticketId) + "/close", null, cancellationToken)).IsSuccessStatusCode;
        } catch { return false; }
    }

    /// <summary>
    /// Same result rules as closing: true only for a success status.
    /// </summary>
    public async Task<bool> DeleteSupportTicketAsync(string serverUrl, AccountSession session, string ticketId, CancellationToken cancellationToken = default) {
        if (IsLocalSession(session)) return false;
        try {
            using var client = CreateClient(serverUrl, session.Token);
            return (await client.DeleteAsync("api/account/tickets/" + Uri.EscapeDataString(ticketId), cancellationToken)).IsSuccessStatusCode;
        } catch { return false; }
    }

    /// <summary>
    /// Errors are swallowed. If deletion fails, for example because the file is locked, LoadSession
    /// can still restore the session on the next start.
    /// </summary>
    private static void DeleteStoredSession() {
        try {
            if (File.Exists(SessionPath)) File.Delete(SessionPath);
        } catch {
        }
    }

    /// <summary>
    /// Shared by register and login. Success needs the payload flag, an account and a non-blank
    /// token. The new session is saved to disk before returning, so a successful sign-in persists
    /// across restarts. No bearer token is sent.
    /// </summary>
    private static async Task<AccountOperationResult> SendAuthAsync(string serverUrl, string endpoint, object body, CancellationToken cancellationToken) {
        try {
            using var client = CreateClient(serverUrl);
            using var response = await client.PostAsJsonAsync(endpoint, body, JsonOptions, cancellationToken);
            var payload = await ReadPayloadAsync<AccountAuthPayload>(response, cancellationToken);
            // A missing or unparseable body gives a null payload and the generic failure text. A
            // body with success false shows the server's message.
            if (payload?.Success != true || payload.Account is null || string.IsNullOrWhiteSpace(payload.Token)) return new AccountOperationResult {
                Success = false,
                Message = payload?.Message ?? "账号操作失败，请稍后重试。"
            };

            var session = new AccountSession {
                Token = payload.Token,
                ExpiresAtUtc = payload.ExpiresAtUtc,
                Account = payload.Account
            };
            SaveSession(session);
            return new AccountOperationResult { Success = true, Message = payload.Message, Session = session };
        } catch (Exception ex) {
            return new AccountOperationResult { Success = false, Message = "无法连接账号服务器：" + ex.Message };
        }
    }

    /// <summary>
    /// Success comes only from the payload. A success status with no readable body is reported as
    /// an empty server response, and a failure status without a body gets the fallback message.
    /// </summary>
    private static async Task<AccountOperationResult> SendAccountOperationAsync(string serverUrl, string endpoint, object body, CancellationToken cancellationToken) {
        try {
            using var client = CreateClient(serverUrl);
            using var response = await client.PostAsJsonAsync(endpoint, body, JsonOptions, cancellationToken);
            var payload = await ReadPayloadAsync<AccountOperationPayload>(response, cancellationToken);
            return new AccountOperationResult {
                Success = payload?.Success ?? false,
                Message = payload?.Message ?? (response.IsSuccessStatusCode ? "账号服务器返回为空。" : "密码重置服务暂时不可用，请稍后重试。")
            };
        } catch (Exception ex) {
            return new AccountOperationResult { Success = false, Message = "无法连接账号服务器：" + ex.Message };
        }
    }

    /// <summary>
    /// Does its work synchronously and returns a completed task. Cancellation is checked once, on
    /// entry, and throws instead of returning a result.
    /// </summary>
    private static Task<AccountOperationResult> RegisterLocalAsync(
        string userName,
        string email,
        string phone,
        string password,
        string invitationCode,
        CancellationToken cancellationToken) {
        cancellationToken.ThrowIfCancellationRequested();
        var normalizedUserName = userName.Trim();
        var normalizedEmail = email.Trim();
        // The name and email are trimmed but the password is not. Example: " a " trims to "a",
        // whose length of 1 is rejected, and a 7-character password is rejected.
        if (normalizedUserName.Length < 2 || string.IsNullOrWhiteSpace(normalizedEmail) || password.Length < 8)
            return Task.FromResult(new AccountOperationResult {
                Success = false,
                Message = "请填写有效的账户名称、邮箱和至少 8 位密码。"
            });

        // The invitation code is checked before the account file is read, so an invalid code never
        // touches the file.
        var invitation = ValidateLocalInvitationCode(invitationCode);
        if (!invitation.IsValid)
            return Task.FromResult(new AccountOperationResult { Success = false, Message = invitation.Message });

        var accounts = LoadLocalAccounts();
        // Null means the file exists but could not be read. Refusing here avoids overwriting it
        // with a list holding only the new account.
        if (accounts is null) return Task.FromResult(LocalAccountsUnreadable());
        // Email uniqueness is compared case-insensitively, so "A@x" and "a@x" count as the same
        // address.
        if (accounts.Any(record => string.Equals(record.Account.Email, normalizedEmail, StringComparison.OrdinalIgnoreCase)))
            return Task.FromResult(new AccountOperationResult { Success = false, Message = "该邮箱已注册，请直接登录。" });

        var now = DateTime.UtcNow;
        // Each account gets a fresh 16-byte salt, stored as base64 next to the hash.
        var salt = RandomNumberGenerator.GetBytes(16);
        // The id is "RS" followed by the first 10 hex digits of a new GUID, uppercased. For
        // example, GUID 9b1deb4d3b7d4bad9bdd2b0d7b3dcb6d gives "RS9B1DEB4D3B".
        var account = new UserAccount {
            AccountId = ("RS" + Guid.NewGuid().ToString("N")[..10]).ToUpperInvariant(),
            UserName = normalizedUserName,
            Email = normalizedEmail,
            Phone = phone.Trim(),
            CreatedAtUtc = now,
            LastLoginAtUtc = now
        };
        accounts.Add(new LocalAccountRecord {
            Account = account,
            PasswordSalt = Convert.ToBase64String(salt),
            PasswordHash = Convert.ToBase64String(HashPassword(password, salt)),
            InvitationCode = invitationCode.Trim()
        });
        // The account file is saved before the session is created. A write error throws out of
        // RegisterAsync, because neither method catches it.
        SaveLocalAccounts(accounts);
        // CreateLocalSession also writes the session file, so the new user stays signed in.
        var session = CreateLocalSession(account);
        return Task.FromResult(new AccountOperationResult {
            Success = true,
            Message = "注册成功，欢迎使用 calneRel Virtual Set Manager。",
            Session = session
        });
    }


    /// <summary>
    /// A blank code counts as valid without a request. Otherwise the uppercased code is sent. The
    /// server's result is returned as-is only for a success status with a readable body. Any other
    /// response is invalid and uses the server's message if there is one.
    /// </summary>
    private static async Task<InvitationCodeValidationResult> ValidateRemoteInvitationCodeAsync(string serverUrl, string invitationCode, CancellationToken cancellationToken) {
        var code = invitationCode.Trim().ToUpperInvariant();
        if (code.Length == 0) return new InvitationCodeValidationResult { IsValid = true };
        try {
            using var client = CreateClient(serverUrl);
            var endpoint = "api/accounts/invitations/" + Uri.EscapeDataString(code) + "/validate";
            var response = await client.GetAsync(endpoint, cancellationToken);
            var result = await ReadPayloadAsync<InvitationCodeValidationResult>(response, cancellationToken);
            if (response.IsSuccessStatusCode && result is not null) return result;
            return new InvitationCodeValidationResult {
                IsValid = false,
                Message = result?.Message ?? "邀请码无效，请检查后重试。"
            };
        } catch (Exception ex) {
            return new InvitationCodeValidationResult {
                IsValid = false,
                Message = "暂时无法验证邀请码：" + ex.Message
            };
        }
    }

    /// <summary>
    /// The code is trimmed and uppercased before it is compared with a fixed set, so case and
    /// surrounding spaces do not matter. An empty code is valid, an unknown code is invalid, and a
    /// match adds the associated provider name to the result.
    /// </summary>
    private static InvitationCodeValidationResult ValidateLocalInvitationCode(string invitationCode) {
        var code = invitationCode.Trim().ToUpperInvariant();
        if (code.Length == 0) return new InvitationCodeValidationResult { IsValid = true };
        var provider = code switch {
            "CALNEREL886" => "示例直播技术",
            "RS2026" => "睿思造影官方",
            _ => string.Empty
        };
        if (provider.Length == 0) return new InvitationCodeValidationResult {
            IsValid = false,
            Message = "邀请码无效，请检查后重试。"
        };
        return new InvitationCodeValidationResult {
            IsValid = true,
            ProviderName = provider,
            Message = "邀请码有效，已关联推广服务商：" + provider
        };
    }

    /// <summary>
    /// The identifier is matched case-insensitively against each record's email or user name, and
    /// the first match in file order is used. A successful login updates the last-login time and
    /// rewrites the account file.
    /// </summary>
    private static Task<AccountOperationResult> LoginLocalAsync(string identifier, string password, CancellationToken cancellationToken) {
        cancellationToken.ThrowIfCancellationRequested();
        var normalizedIdentifier = identifier.Trim();
        var accounts = LoadLocalAccounts();
        if (accounts is null) return Task.FromResult(LocalAccountsUnreadable());
        var record = accounts.FirstOrDefault(candidate =>
            string.Equals(candidate.Account.Email, normalizedIdentifier, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(candidate.Account.UserName, normalizedIdentifier, StringComparison.OrdinalIgnoreCase));
        // An unknown identifier and a wrong password give the same message, so the result does not
        // tell whether the account exists.
        if (record is null || !VerifyPassword(password, record))
            return Task.FromResult(new AccountOperationResult { Success = false, Message = "邮箱、账户名称或密码不正确。" });

        record.Account.LastLoginAtUtc = DateTime.UtcNow;
        SaveLocalAccounts(accounts);
        var session = CreateLocalSession(record.Account);
        return Task.FromResult(new AccountOperationResult { Success = true, Message = "登录成功。", Session = session });
    }

    /// <summary>
    /// Rereads the account file. An unreadable file also makes FindLocalAccount return null, which
    /// is then reported as a missing account.
    /// </summary>
    private static AccountOperationResult RefreshLocalProfile(AccountSession session) {
        var record = FindLocalAccount(session.Account.AccountId);
        if (record is null) return new AccountOperationResult { Success = false, Message = "本地测试账号不存在，请重新注册。" };
        session.Account = record.Account;
        SaveSession(session);
        return new AccountOperationResult { Success = true, Message = "账号信息已同步。", Session = session };
    }

    /// <summary>
    /// The record is located by account id, case-insensitively. The new email must not belong to
    /// any other record. Name and phone are only trimmed.
    /// </summary>
    private static AccountOperationResult UpdateLocalProfile(AccountSession session, string userName, string email, string phone) {
        var accounts = LoadLocalAccounts();
        if (accounts is null) return LocalAccountsUnreadable();
        var record = accounts.FirstOrDefault(candidate => string.Equals(candidate.Account.AccountId, session.Account.AccountId, StringComparison.OrdinalIgnoreCase));
        if (record is null) return new AccountOperationResult { Success = false, Message = "本地测试账号不存在，请重新注册。" };
        var normalizedEmail = email.Trim();
        // Reference inequality works here because record and candidate come from the same loaded
        // list, so the user's own record is skipped.
        if (accounts.Any(candidate => candidate != record && string.Equals(candidate.Account.Email, normalizedEmail, StringComparison.OrdinalIgnoreCase)))
            return new AccountOperationResult { Success = false, Message = "该邮箱已被其他账号使用。" };
        record.Account.UserName = userName.Trim();
        record.Account.Email = normalizedEmail;
        record.Account.Phone = phone.Trim();
        SaveLocalAccounts(accounts);
        session.Account = record.Account;
        SaveSession(session);
        return new AccountOperationResult { Success = true, Message = "个人资料已保存。", Session = session };
    }

    /// <summary>
    /// The current password must verify against the stored hash. The new password then gets a fresh
    /// salt. The session is returned unchanged, so its token stays valid.
    /// </summary>
    private static AccountOperationResult ChangeLocalPassword(AccountSession session, string currentPassword, string newPassword) {
        var accounts = LoadLocalAccounts();
        if (accounts is null) return LocalAccountsUnreadable();
        var record = accounts.FirstOrDefault(candidate => string.Equals(candidate.Account.AccountId, session.Account.AccountId, StringComparison.OrdinalIgnoreCase));
        if (record is null || !VerifyPassword(currentPassword, record))
            return new AccountOperationResult { Success = false, Message = "当前密码不正确。" };
        var salt = RandomNumberGenerator.GetBytes(16);
        record.PasswordSalt = Convert.ToBase64String(salt);
        record.PasswordHash = Convert.ToBase64String(HashPassword(newPassword, salt));
        SaveLocalAccounts(accounts);
        return new AccountOperationResult { Success = true, Message = "密码修改成功。", Session = session };
    }

    /// <summary>
    /// The token is "local:" followed by 48 hex characters from 24 random bytes, and it expires
    /// after seven days. IsLocalSession depends on the "local:" prefix to keep this session away
    /// from the server.
    /// </summary>
    private static AccountSession CreateLocalSession(UserAccount account) {
        var session = new AccountSession {
            Token = "local:" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)),
            ExpiresAtUtc = DateTime.UtcNow.AddDays(7),
            Account = account
        };
        SaveSession(session);
        return session;
    }

    /// <summary>
    /// Returns null both when the file is unreadable and when no record has the id.
    /// </summary>
    private static LocalAccountRecord? FindLocalAccount(string accountId) => LoadLocalAccounts()
        ?.FirstOrDefault(candidate => string.Equals(candidate.Account.AccountId, accountId, StringComparison.OrdinalIgnoreCase));

    private static AccountOperationResult LocalAccountsUnreadable() =>
        new AccountOperationResult { Success = false, Message = "无法读取本地账号文件，请稍后重试。" };

    /// <summary>
    /// There are three outcomes: a missing file gives an empty list, a file whose content is the
    /// JSON literal null also gives an empty list, and other failures follow the catch blocks
    /// below.
    /// </summary>
    private static List<LocalAccountRecord>? LoadLocalAccounts() {
        try {
            if (!File.Exists(LocalAccountsPath)) return [];
            return JsonSerializer.Deserialize<List<LocalAccountRecord>>(File.ReadAllText(LocalAccountsPath), JsonOptions) ?? [];
        } catch (JsonException) {
            // A malformed account file counts as an empty list. The next successful save replaces
            // it, and the accounts it held are dropped.
            return [];
        } catch {
            // A locked or unreadable file gives null, so no caller saves over the accounts it holds.
            return null;
        }
    }

    /// <summary>
    /// Writing to a temporary file and then moving it over the target means an interrupted write
    /// leaves the previous file intact instead of truncated. Exceptions propagate to the caller.
    /// </summary>
    private static void SaveLocalAccounts(IReadOnlyCollection<LocalAccountRecord> accounts) {
        var directory = Path.GetDirectoryName(LocalAccountsPath);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        var temporaryPath = LocalAccountsPath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(accounts, JsonOptions));
        File.Move(temporaryPath, LocalAccountsPath, overwrite: true);
    }

    /// <summary>
    /// Recomputes the hash with the stored salt and compares it in constant time. A hash of a
    /// different length compares unequal, and corrupt base64 returns false.
    /// </summary>
    private static bool VerifyPassword(string password, LocalAccountRecord record) {
        try {
            var salt = Convert.FromBase64String(record.PasswordSalt);
            var expected = Convert.FromBase64String(record.PasswordHash);
            return CryptographicOperations.FixedTimeEquals(HashPassword(password, salt), expected);
        } catch {
            return false;
        }
    }

    /// <summary>
    /// PBKDF2 with HMAC-SHA256 over the password's UTF-8 bytes, producing a 32-byte key.
    /// </summary>
    private static byte[] HashPassword(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, PasswordHashIterations, HashAlgorithmName.SHA256, 32);

    /// <summary>
    /// A URL that does not parse as absolute returns false and takes the remote path, where
    /// building the client fails in turn.
    /// </summary>
    private static bool ShouldUseLocalAccountStore(string serverUrl) =>
        Uri.TryCreate(NormalizeServerUrl(serverUrl), UriKind.Absolute, out var uri) && uri.IsLoopback;

    /// <summary>
    /// The prefix comparison is ordinal, and a null session counts as not local.
    /// </summary>
    private static bool IsLocalSession(AccountSession? session) => session?.Token.StartsWith("local:", StringComparison.Ordinal) == true;

    /// <summary>
    /// A new client is built for each call with a 15-second timeout. A bearer header is added only
    /// when a token is given.
    /// </summary>
    private static HttpClient CreateClient(string serverUrl, string? token = null) {
        var client = new HttpClient {
            BaseAddress = new Uri(NormalizeServerUrl(serverUrl)),
            Timeout = TimeSpan.FromSeconds(15)
        };
        if (!string.IsNullOrWhiteSpace(token))
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    private static string NormalizeServerUrl(string value) {
        if (string.IsNullOrWhiteSpace(value)) return "https://api.vsm-accounts.example/";
        var trimmed = value.Trim();
        return trimmed.EndsWith("/", StringComparison.Ordinal) ? trimmed : trimmed + "/";
    }

    /// <summary>
    /// Overwrites the session file directly, with no temporary file. Exceptions reach the caller's
    /// catch.
    /// </summary>
    private static void SaveSession(AccountSession session) {
        var directory = Path.GetDirectoryName(SessionPath);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        File.WriteAllText(SessionPath, JsonSerializer.Serialize(session, JsonOptions));
    }

    /// <summary>
    /// Shape of an error body, used only to pull out a message.
    /// </summary>
    private sealed record ApiMessage(string Message);

    /// <summary>
    /// Response shape for register and login. Token defaults to empty, so a response without a
    /// token fails the IsNullOrWhiteSpace check in SendAuthAsync.
    /// </summary>
    private sealed class AccountAuthPayload {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
        public DateTime ExpiresAtUtc { get; set; }
        public UserAccount? Account { get; set; }
    }

    /// <summary>
    /// Response shape for profile updates. Success is required together with a non-null Account.
    /// </summary>
    private sealed class AccountProfileUpdatePayload {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public UserAccount? Account { get; set; }
    }

    /// <summary>
    /// Response shape for operations that return only a status and a message.
    /// </summary>
    private sealed class AccountOperationPayload {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// One entry per account in the local JSON file, with the salt and hash stored as base64. A
    /// record whose JSON lacks an Account property keeps an empty account instead of null.
    /// </summary>
    private sealed class LocalAccountRecord {
        public UserAccount Account { get; set; } = new UserAccount();
        public string PasswordSalt { get; set; } = string.Empty;
        public string PasswordHash { get; set; } = string.Empty;
        public string InvitationCode { get; set; } = string.Empty;
    }
}
