namespace evvoVel;

/// <summary>The program's own version, as the build stamps it.</summary>
public static class AppInfo
{
    public static readonly string Version = typeof(AppInfo).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
}
