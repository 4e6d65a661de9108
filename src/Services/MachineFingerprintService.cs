using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace evvoVel.Services;

/// <summary>
/// 本机特征：授权与场景票据绑定到的机器哈希，以及展示给用户、供离线短码绑定的短设备号。
/// </summary>
public static class MachineFingerprintService
{
    private const string ShortBindingPrefix = "SHORT-";
    private const int ShortDevicePartLength = 12;

    private static readonly Lazy<string> MachineHash = new(() =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("evvoVel.Machine|" + ReadMachineId()))));

    /// <summary>64 位大写十六进制，授权的 MachineHash 与此比较（忽略大小写）。</summary>
    public static string GetMachineHash() => MachineHash.Value;

    /// <summary>机器哈希的前 12 位，离线短码按它签发。</summary>
    public static string GetCurrentShortDevicePart() => GetMachineHash()[..ShortDevicePartLength];

    /// <summary>展示给用户的设备号，即短设备部分按 4 位分组，例如 "1A2B-3C4D-5E6F"。</summary>
    public static string GetShortDeviceId()
    {
        var part = GetCurrentShortDevicePart();
        return string.Join('-', Enumerable.Range(0, part.Length / 4).Select(i => part.Substring(i * 4, 4)));
    }

    /// <summary>
    /// 短码授权写入 MachineHash 的值："SHORT-" 加上去掉分隔符、转为大写的短设备部分，
    /// 所以用户报给客服的设备号可原样使用。
    /// </summary>
    public static string BuildShortMachineBinding(string shortDevicePart)
        => ShortBindingPrefix + shortDevicePart.Replace("-", string.Empty, StringComparison.Ordinal).Trim().ToUpperInvariant();

    /// <summary>
    /// Windows 的 MachineGuid（64 位注册表视图）；读不到时（或不在 Windows 上）退回计算机名。
    /// </summary>
    private static string ReadMachineId()
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key?.GetValue("MachineGuid") is string guid && !string.IsNullOrWhiteSpace(guid))
                {
                    return guid.Trim();
                }
            }
            catch
            {
            }
        }

        return Environment.MachineName;
    }
}
