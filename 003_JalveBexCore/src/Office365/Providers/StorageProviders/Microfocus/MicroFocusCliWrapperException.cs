/*
 * Thrown for failed tool runs or unparsable session ids; the two-argument form appends captured
 * console output to the message.
 */
using System;

namespace JalveBex.Core.Office365.Providers.StorageProviders.Microfocus;

public class MicroFocusCliWrapperException : Exception
{
    public MicroFocusCliWrapperException(string message) : base(message)
    {
        
    }
    public MicroFocusCliWrapperException(string message, string consoleOutput) : base($"{message} Console log:\n{consoleOutput}")
    {
        
    }
}
