/*
 * Configuration-resolution failure with only a message, using the base's protected constructor.
 */
namespace JalveBex.Core.Infrastructure.Exceptions;

internal sealed class AgentRegistrationException(string message) : ConfigurationResolutionException(message);
