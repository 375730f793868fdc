/*
 * Thrown for backup, verify or restore outcomes judged critical; the message ends with the tool's
 * captured console output.
 */
using System;

namespace JalveBex.Core.Office365.Providers.StorageProviders.Microfocus;

public class MicroFocusCliWrapperCriticalException : Exception
{
    public MicroFocusCliWrapperCriticalException(string message, string consoleOutput) : base($"{message} Console log:\n{consoleOutput}")
    {
        
    }
}
