namespace evvoVel.Views;

/// <summary>
/// One library category offered by the encrypt dialog: how many of its scenes still need
/// encrypting and how many are already packages.
/// </summary>
public sealed record EncryptLibraryCategoryInfo(string Name, int PendingCount, int ExistingCount);
