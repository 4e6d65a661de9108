namespace evvoVel.Models;

/// <summary>Action used when the title bar close button is pressed.</summary>
public enum CloseSoftwareAction
{
    /// <summary>Keep using the software from the system tray.</summary>
    MinimizeToTray,

    /// <summary>Exit the software.</summary>
    ExitApplication
}

/// <summary>Card preview size.</summary>
public enum VirtualSetViewSize
{
    /// <summary>Large preview.</summary>
    Large,

    /// <summary>Medium preview.</summary>
    Medium,

    /// <summary>Small preview.</summary>
    Small
}
