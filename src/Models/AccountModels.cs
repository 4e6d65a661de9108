/*
 * Plain data holders for a user account, the result of an invitation-code check and support
 * tickets. Every string property starts as an empty string rather than null, and the two
 * UserAccount timestamps hold DateTime's default until they are set.
 */
namespace evvoVel.Models;

public sealed class UserAccount
{
    public string AccountId { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
    public DateTime LastLoginAtUtc { get; set; }
}

public sealed class InvitationCodeValidationResult
{
    public bool IsValid { get; set; }
    public string Message { get; set; } = string.Empty;
    public string ProviderName { get; set; } = string.Empty;
}

public sealed class SupportTicketSummary
{
    public string TicketId { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}

/// <summary>
/// Carries the same three fields as SupportTicketSummary; no conversion between the two types
/// exists here.
/// </summary>
public sealed class SupportTicket
{
    public string TicketId { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}

public sealed class SupportTicketAttachment
{
    public string FileName { get; set; } = string.Empty;
}
