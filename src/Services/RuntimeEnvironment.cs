/*
 * Holds fixed build settings that the services read: a test-build flag, the local data folder
 * name, the server and update addresses, and fixed names for process identity, auto-start and a
 * remembered login credential.
 */
namespace evvoVel.Services;

public static class RuntimeEnvironment
{
    public const bool IsTestBuild = false;

    public const string LocalDataDirectoryName = "evvoVel";
    public const string DefaultLicenseServerUrl = "https://api.scenelicense.example/";
    public const string UpdateManifestUrl = "https://www.scenelicense.example/updates/windows/latest.json";

    public const string ProcessIdentitySuffix = "";
    public const string SecureMountAutoStartValueName = "calneRel Virtual Set Manager Secure Mount Host";
    public const string RememberedLoginCredentialTarget = "calneRelVirtualSetManager:RememberedLogin";

    /// <summary>
    /// Unlike the constants above, this is a property, so callers read it at run time instead of
    /// having the value built into their own code; it returns false.
    /// </summary>
    public static bool IsCustomerR5Build => false;
}
