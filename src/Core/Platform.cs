using System.Runtime.InteropServices;

namespace RentaVo.Core;

/// <summary>Where the program runs and where it keeps its files.</summary>
public static class Platform
{
    public static bool IsWindows => OperatingSystem.IsWindows();
    public static bool IsMac => OperatingSystem.IsMacOS();
    public static bool IsLinux => OperatingSystem.IsLinux();

    /// <summary>For example "linux-x64".</summary>
    public static string RuntimeId => RuntimeInformation.RuntimeIdentifier;

    /// <summary>
    /// The folder named by RENTAVO_TEST_ROOT, or null. When set, the data folder, the install
    /// folder, the shortcuts and the registry entry all stay under it.
    /// </summary>
    public static string? TestRoot
    {
        get
        {
            string? root = Environment.GetEnvironmentVariable("RENTAVO_TEST_ROOT");
            return string.IsNullOrWhiteSpace(root) ? null : Path.GetFullPath(root);
        }
    }

    /// <summary>The user's RentaVo folder, created when read.</summary>
    public static string DataRoot
    {
        get
        {
            string folder = Path.Combine(TestRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "RentaVo");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
