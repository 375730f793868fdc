/*
 * Exceptions thrown by FilesystemStageProvider.SaveAsync when a staged file's length differs from
 * its source or when the disk is full.
 */
using System;

namespace JalveBex.Core.Office365.Providers.StageProviders
{
    public class InvalidFileSizeException : Exception
    {
        public InvalidFileSizeException(string message) : base(message)
        {
        }
    }

    public class DeviceOutOfSpaceException : Exception
    {
        public DeviceOutOfSpaceException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
