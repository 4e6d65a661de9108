namespace evvoVel.Models;

/// <summary>Lifecycle state for the global import status ring.</summary>
public enum ImportStatusKind
{
    /// <summary>An import is currently active.</summary>
    InProgress,

    /// <summary>An import succeeded.</summary>
    Success,

    /// <summary>An import failed.</summary>
    Failure,

    /// <summary>The overlay is being closed.</summary>
    Close
}
