/*
 * Immutable holder that pairs the loaded Configuration with the service provider registrations.
 * Both are set once in the constructor and exposed through get-only properties.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Feature;
using System.Collections.Immutable;

namespace JalveBex.Core.Infrastructure.Injection
{
	public sealed class StartupConfiguration
	{
		public StartupConfiguration(Configuration configuration, ImmutableArray<ServiceProviderRegistration> serviceProviders)
		{
			Configuration = configuration;
			ServiceProviders = serviceProviders;
		}

		public Configuration Configuration { get; }
		public ImmutableArray<ServiceProviderRegistration> ServiceProviders { get; }
	}
}
