/*
 * Exercises AccountService end to end: registration, login, logout and session persistence against
 * a local account store, invitation-code checks, and support-ticket and profile calls against a
 * LoopbackServer that records each request. Every test shares one service instance and the account
 * file under local application data, so accounts from earlier runs persist. LoopbackServer
 * handlers map a request path to a status and body, and the recorded requests are then checked for
 * method, path, headers and body.
 */
using System.Text.Json;
using evvoVel.Models;
using evvoVel.Services;
using Xunit;

namespace evvoVel.Tests;

public class AccountServiceTests
{
    private const string LocalServer = "http://127.0.0.1:9/";
    private readonly AccountService _service = new();

    [Fact]
    public async Task Register_and_login_use_the_local_store_and_keep_the_session()
    {
        // A fresh random address per run keeps registration from colliding with accounts left in
        // the shared store by earlier runs.
        var email = Guid.NewGuid().ToString("N") + "@example.test";
        var registered = await _service.RegisterAsync(LocalServer, " Tester ", email, "", "password1", "rs2026", "");
        Assert.True(registered.Success, registered.Message);
        Assert.StartsWith("local:", registered.Session!.Token);

        // The upper-cased email must still log in, so the test holds email matching
        // case-insensitive.
        var login = await _service.LoginAsync(LocalServer, email.ToUpperInvariant(), "password1");
        Assert.True(login.Success, login.Message);
        Assert.Equal(registered.Session.Account.AccountId, login.Session!.Account.AccountId);
        Assert.Equal(login.Session.Token, _service.LoadSession()?.Token);

        // A wrong password is refused, and registering the same email a second time is refused as
        // well.
        Assert.False((await _service.LoginAsync(LocalServer, "Tester", "password2")).Success);
        Assert.False((await _service.RegisterAsync(LocalServer, "Other", email, "", "password1", "", "")).Success);

        // Logging out must remove the saved session, so LoadSession returns null afterwards.
        await _service.LogoutAsync(LocalServer, login.Session);
        Assert.Null(_service.LoadSession());
    }

    [Fact]
    public async Task An_account_file_that_cannot_be_read_is_not_overwritten()
    {
        var email = Guid.NewGuid().ToString("N") + "@example.test";
        Assert.True((await _service.RegisterAsync(LocalServer, "Tester", email, "", "password1", "", "")).Success);
        var accountsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "evvoVel", "local-accounts.json");

        // Opening the account file with FileShare.None locks the service out of it. Registration
        // must then fail rather than write a new file, and the login after the block proves the
        // earlier account survived.
        using (File.Open(accountsPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            var refused = await _service.RegisterAsync(LocalServer, "Other", Guid.NewGuid().ToString("N") + "@example.test", "", "password1", "", "");
            Assert.False(refused.Success);
        }

        Assert.True((await _service.LoginAsync(LocalServer, email, "password1")).Success);
    }

    [Fact]
    public async Task Invitation_codes_are_checked_before_registering()
    {
        // Surrounding spaces are trimmed before the check. A whitespace-only code is also treated
        // as valid, while an unknown code is not.
        var valid = await _service.ValidateInvitationCodeAsync(LocalServer, " calnerel886 ");
        Assert.True(valid.IsValid);
        Assert.Equal("示例直播技术", valid.ProviderName);
        Assert.True((await _service.ValidateInvitationCodeAsync(LocalServer, "  ")).IsValid);
        Assert.False((await _service.ValidateInvitationCodeAsync(LocalServer, "NOPE")).IsValid);

        // An invalid code stops registration outright: no success and no session.
        var refused = await _service.RegisterAsync(LocalServer, "Tester", Guid.NewGuid().ToString("N") + "@example.test", "", "password1", "NOPE", "");
        Assert.False(refused.Success);
        Assert.Null(refused.Session);
    }

    [Fact]
    public async Task A_server_session_creates_replies_to_and_closes_a_ticket_with_an_attachment()
    {
        const string ticketJson = """{"ticketId":"T-1","subject":"Crash","status":"Open"}""";
        // Any path not listed falls through to the ticket JSON, which serves both ticket creation
        // and the reply. That is why the reply reports status Open.
        using var server = new LoopbackServer(request => request.PathAndQuery switch
        {
            "/api/account/tickets/T-1/attachments" => (200, """{"fileName":"log.txt"}"""),
            "/api/account/tickets/T-1/close" => (200, "{}"),
            _ => (200, ticketJson)
        });
        var session = new AccountSession { Token = "server-token", ExpiresAtUtc = DateTime.UtcNow.AddDays(1) };
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "log.txt");
        File.WriteAllText(file, "trace line");

        var ticket = await _service.CreateSupportTicketAsync(server.BaseUrl, session, "Crash", "bug", "high", "It crashed");
        var attachment = await _service.UploadSupportTicketAttachmentAsync(server.BaseUrl, session, ticket!.TicketId, file);
        var replied = await _service.ReplySupportTicketAsync(server.BaseUrl, session, ticket.TicketId, "More detail");
        var closed = await _service.CloseSupportTicketAsync(server.BaseUrl, session, ticket.TicketId);

        Assert.Equal("T-1", ticket.TicketId);
        Assert.Equal("log.txt", attachment?.FileName);
        Assert.Equal("Open", replied?.Status);
        Assert.True(closed);
        var requests = server.Requests;
        // The ticket calls must reach the server in this order, each as a POST.
        Assert.Equal(
            ["POST /api/account/tickets", "POST /api/account/tickets/T-1/attachments", "POST /api/account/tickets/T-1/messages", "POST /api/account/tickets/T-1/close"],
            requests.Select(r => r.Method + " " + r.PathAndQuery));
        // Every request carries the session token as a Bearer Authorization header.
        Assert.All(requests, r => Assert.Equal("Bearer server-token", r.Headers["Authorization"]));
        Assert.Equal("Crash", JsonDocument.Parse(requests[0].Body).RootElement.GetProperty("subject").GetString());
        // The attachment goes up as a multipart body carrying the file name and the file's text.
        Assert.Contains("filename=log.txt", requests[1].Body);
        Assert.Contains("trace line", requests[1].Body);
        Assert.Equal("More detail", JsonDocument.Parse(requests[2].Body).RootElement.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Error_statuses_without_a_json_body_show_the_expired_login_and_failure_texts()
    {
        // Each endpoint returns an error with no JSON message: 401 empty, 500 HTML, 503 empty. The
        // service must fall back to its own fixed text for each.
        using var server = new LoopbackServer(request => request.PathAndQuery switch
        {
            "/api/accounts/me" => (401, ""),
            "/api/accounts/password" => (500, "<html>Server Error</html>"),
            _ => (503, "")
        });
        var session = new AccountSession { Token = "server-token", ExpiresAtUtc = DateTime.UtcNow.AddDays(1) };

        Assert.Equal("登录已过期，请重新登录。", (await _service.UpdateProfileAsync(server.BaseUrl, session, "Tester", "t@example.test", "")).Message);
        Assert.Equal("密码修改失败。", (await _service.ChangePasswordAsync(server.BaseUrl, session, "password1", "password2")).Message);
        Assert.Equal("密码重置服务暂时不可用，请稍后重试。", (await _service.RequestPasswordResetCodeAsync(server.BaseUrl, "t@example.test")).Message);
    }

    [Fact]
    public async Task Ticket_creation_failure_carries_the_server_message_and_local_sessions_stay_offline()
    {
        // Every request gets a 400 with a JSON message, and ticket creation must throw carrying
        // that message.
        using var server = new LoopbackServer(_ => (400, """{"message":"主题不能为空"}"""));
        var session = new AccountSession { Token = "server-token", ExpiresAtUtc = DateTime.UtcNow.AddDays(1) };

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => _service.CreateSupportTicketAsync(server.BaseUrl, session, "", "bug", "high", ""));
        Assert.Equal("主题不能为空", error.Message);

        // With a local token, ticket calls return null or empty without contacting the server. The
        // single recorded request is the failed creation above.
        session.Token = "local:ABC";
        Assert.Null(await _service.CreateSupportTicketAsync(server.BaseUrl, session, "Crash", "bug", "high", "x"));
        Assert.Empty(await _service.ListSupportTicketsAsync(server.BaseUrl, session));
        Assert.Single(server.Requests);
    }
}
