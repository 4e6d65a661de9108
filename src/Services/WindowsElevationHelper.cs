/*
 * Reports whether the current Windows identity is in the Administrators role; under UAC, this is
 * true only in an elevated process.
 */
using System.Security.Principal;

namespace evvoVel.Services;

public static class WindowsElevationHelper
{
    public static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }
}
