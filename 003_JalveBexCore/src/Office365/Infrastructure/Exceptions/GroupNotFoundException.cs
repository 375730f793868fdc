/*
 * Exception type with no members of its own, carrying only what Exception itself provides.
 */
using System;

namespace JalveBex.Core.Office365.Infrastructure.Exceptions;

public class GroupNotFoundException : Exception
{
}
