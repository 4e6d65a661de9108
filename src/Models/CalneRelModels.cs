namespace evvoVel.Models;

/// <summary>Connection state used by the bottom status LED.</summary>
public enum CalneRelConnectionState
{
    /// <summary>calneRel is not reachable.</summary>
    Disconnected,

    /// <summary>Connection or execution is in progress.</summary>
    Connecting,

    /// <summary>calneRel API connection is available.</summary>
    Connected,

    /// <summary>calneRel is reachable but its API file cannot be found.</summary>
    ApiUnavailable
}

/// <summary>Import execution target in calneRel.</summary>
public enum CalneRelImportTarget
{
    /// <summary>Add as a Preview input.</summary>
    Preview,

    /// <summary>Apply directly to Program.</summary>
    Program
}

/// <summary>Reason and result for an import execution.</summary>
public enum CalneRelImportStatus
{
    /// <summary>The import succeeded.</summary>
    Success,

    /// <summary>calneRel could not be reached.</summary>
    CalneRelNotRunning,

    /// <summary>calneRel Web Controller is unavailable.</summary>
    WebControllerUnavailable,

    /// <summary>Administrator approval is required to create the Views junction.</summary>
    AdminRequired,

    /// <summary>The Views junction could not be created.</summary>
    JunctionFailed,

    /// <summary>The SaveVisiblePanels API job was not confirmed, and window transfer also failed.</summary>
    UiAutomationFailed,

    /// <summary>The AddInput API request failed.</summary>
    AddInputFailed,

    /// <summary>The input was added to Preview, but its preview could not be opened.</summary>
    PreviewFailed,

    /// <summary>The added input could not be confirmed in the target row.</summary>
    InputNotFound
}
