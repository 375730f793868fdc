/*
 * Exception with a fixed message stating the Teams protected API is required.
 */
using System;

namespace JalveBex.Core.Infrastructure.Exceptions;

public class TeamsProtectedApiRequired : Exception
{
	public TeamsProtectedApiRequired() : base("Teams Protected API Required") {}
}
