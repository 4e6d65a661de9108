/*
 * Activation outcome with a message and an optional resulting license state, all set only at
 * initialization.
 */
namespace evvoVel.Models;

public sealed class LicenseActivationResult
{
    public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;

    public LicenseState? State { get; init; }
}
