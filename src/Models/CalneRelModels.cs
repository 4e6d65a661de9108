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

/// <summary>Live connection details shown by the status LED and the settings page.</summary>
public sealed class CalneRelConnectionStatus : evvoVel.Core.ViewModelBase
{
    private CalneRelConnectionState _state;
    private string _host = string.Empty;
    private string _version = string.Empty;
    private string _videoFormat = string.Empty;

    public CalneRelConnectionState State
    {
        get => _state;
        set
        {
            if (SetProperty(ref _state, value))
            {
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    public string Host
    {
        get => _host;
        set => SetProperty(ref _host, value);
    }

    public string Version
    {
        get => _version;
        set
        {
            if (SetProperty(ref _version, value))
            {
                OnPropertyChanged(nameof(VersionText));
            }
        }
    }

    public string VideoFormat
    {
        get => _videoFormat;
        set
        {
            if (SetProperty(ref _videoFormat, value))
            {
                OnPropertyChanged(nameof(VideoFormatText));
            }
        }
    }

    public string StatusText => State switch
    {
        CalneRelConnectionState.Connected => "已连接",
        CalneRelConnectionState.Connecting => "连接中",
        CalneRelConnectionState.ApiUnavailable => "API 不可用",
        _ => "未连接"
    };

    public string VersionText => string.IsNullOrWhiteSpace(Version) ? "-" : Version;

    public string VideoFormatText => string.IsNullOrWhiteSpace(VideoFormat) ? "-" : VideoFormat;
}

/// <summary>Outcome of an import request sent to calneRel.</summary>
public sealed class CalneRelImportResult
{
    public CalneRelImportStatus Status { get; set; }
    public string Message { get; set; } = string.Empty;
    public string InputKey { get; set; } = string.Empty;
    public string InputTitle { get; set; } = string.Empty;
}

/// <summary>One input of the running calneRel production.</summary>
public sealed class CalneRelInputInfo
{
    public string Key { get; set; } = string.Empty;
    public int Number { get; set; }
    public string Title { get; set; } = string.Empty;
}
