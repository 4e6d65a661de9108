using System.Windows;

namespace evvoVel.Views;

/// <summary>
/// Outcome when the chosen set is already in the mixer; Cancel is the default value.
/// </summary>
public enum DuplicateImportDecision
{
    Cancel,
    SwitchExisting,
    Reimport
}
