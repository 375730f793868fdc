/*
 * Reports facts about the host and the entry assembly: host name, OS family, the entry assembly's
 * file path, its assembly version and its product version. Every method based on the entry
 * assembly throws InvalidOperationException instead of returning null when the assembly or the
 * value it needs is unavailable.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using JalveBex.Core.Selridor.Enum;

namespace JalveBex.Core.Infrastructure.Helpers;

public class DeviceHelper
{
    public static string GetDeviceName() => Dns.GetHostName();
    
    public static DeviceOS GetDeviceOSType()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return DeviceOS.LINUX;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return DeviceOS.OSX;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return DeviceOS.WINDOWS;
                    
        // Returned when the OS matches none of Linux, macOS or Windows.
        return DeviceOS.ANY;
    }
    
    public static string GetExecutableDLLPath()
    {
        var currentProcessPath = Assembly.GetEntryAssembly()?.Location;
        if(currentProcessPath == null) throw new InvalidOperationException("Can't get EntryAssembly");
        
        return currentProcessPath;
    }

    public static string GetVersion()
    {
        var info = Assembly.GetEntryAssembly() ?? throw new InvalidOperationException("Can't get EntryAssembly");
        var version = info.GetName().Version?.ToString();
        
        if (version == null) throw new InvalidOperationException("Can't get Version");

        return version;
    }

    public static string GetProductVersion()
    {
        var fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly()?.Location ?? 
                              throw new InvalidOperationException("Can't get entry assembly"));
        var productVersion = fileVersionInfo.ProductVersion ?? throw new InvalidOperationException("Can't get product version");
        
        // A product version may carry build metadata after '+'. Everything from the first '+' on
        // is dropped, so "1.2.3+abc" becomes "1.2.3", and text without '+' is returned unchanged.
        var plusIndex = productVersion.IndexOf('+');
        if(plusIndex == -1) return productVersion;
        
        return productVersion[..plusIndex];
    }
}
