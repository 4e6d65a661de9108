using evvoVel.Models;

namespace evvoVel.Services;

/// <summary>Communicates with the account API.</summary>
public interface IAccountService
{
    /// <summary>Loads the keep-me-signed-in session.</summary>
    AccountSession? LoadSession();

    /// <summary>Creates an account.</summary>
    Task<AccountOperationResult> RegisterAsync(string serverUrl, string userName, string email, string phone, string password, string invitationCode, string emailVerificationCode, CancellationToken cancellationToken = default);

    /// <summary>Requests a registration-email verification code.</summary>
    Task<AccountOperationResult> RequestRegistrationEmailCodeAsync(string serverUrl, string email, CancellationToken cancellationToken = default);

    /// <summary>Validates an invitation code before account creation.</summary>
    Task<InvitationCodeValidationResult> ValidateInvitationCodeAsync(string serverUrl, string invitationCode, CancellationToken cancellationToken = default);

    /// <summary>Signs in with username, email, or phone.</summary>
    Task<AccountOperationResult> LoginAsync(string serverUrl, string identifier, string password, CancellationToken cancellationToken = default);

    /// <summary>Requests a password reset email for a registered address.</summary>
    Task<AccountOperationResult> RequestPasswordResetCodeAsync(string serverUrl, string email, CancellationToken cancellationToken = default);

    /// <summary>Resets the password with an emailed code.</summary>
    Task<AccountOperationResult> ResetPasswordAsync(string serverUrl, string email, string code, string newPassword, CancellationToken cancellationToken = default);

    /// <summary>Refreshes the signed-in profile.</summary>
    Task<AccountOperationResult> RefreshProfileAsync(string serverUrl, AccountSession session, CancellationToken cancellationToken = default);

    /// <summary>Updates the username, email, and phone.</summary>
    Task<AccountOperationResult> UpdateProfileAsync(string serverUrl, AccountSession session, string userName, string email, string phone, CancellationToken cancellationToken = default);

    /// <summary>Changes the password.</summary>
    Task<AccountOperationResult> ChangePasswordAsync(string serverUrl, AccountSession session, string currentPassword, string newPassword, CancellationToken cancellationToken = default);

    /// <summary>Signs out this device.</summary>
    Task LogoutAsync(string serverUrl, AccountSession session, CancellationToken cancellationToken = default);

    /// <summary>Gets the orders of the signed-in account.</summary>
    Task<IReadOnlyList<AccountOrderSummary>> ListAccountOrdersAsync(string serverUrl, AccountSession session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Support ticket calls all require a signed-in session and the server URL.
    /// </summary>
    Task<IReadOnlyList<SupportTicketSummary>> ListSupportTicketsAsync(string serverUrl, AccountSession session, CancellationToken cancellationToken = default);
    Task<SupportTicket> GetSupportTicketAsync(string serverUrl, AccountSession session, string ticketId, CancellationToken cancellationToken = default);
    Task<SupportTicket> CreateSupportTicketAsync(string serverUrl, AccountSession session, string subject, string category, string priority, string description, CancellationToken cancellationToken = default);
    Task<SupportTicket> ReplySupportTicketAsync(string serverUrl, AccountSession session, string ticketId, string message, CancellationToken cancellationToken = default);
    /// <summary>
    /// Attaches a local file by path to an existing ticket.
    /// </summary>
    Task<SupportTicketAttachment> UploadSupportTicketAttachmentAsync(string serverUrl, AccountSession session, string ticketId, string filePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// The bool reports whether the server accepted the close.
    /// </summary>
    Task<bool> CloseSupportTicketAsync(string serverUrl, AccountSession session, string ticketId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The bool reports whether the server accepted the delete.
    /// </summary>
    Task<bool> DeleteSupportTicketAsync(string serverUrl, AccountSession session, string ticketId, CancellationToken cancellationToken = default);
}
