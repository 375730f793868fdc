/*
 * Exception without a message or data; callers identify it only by its type.
 */
using System;

namespace JalveBex.Core.Office365.Infrastructure.Exceptions;

public class TooLargeForBatchException : Exception
{
    public TooLargeForBatchException()
    {
    }
}
