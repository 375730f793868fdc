/*
 * Exception for a requested feature that isn't supported; the message names the feature.
 */
using System;

namespace JalveBex.Core.Infrastructure.Exceptions;

public class NotSupportedFeatureException : Exception
{
	public NotSupportedFeatureException(string featureName) : base($"Feature '{featureName}' is not supported") { }
}
