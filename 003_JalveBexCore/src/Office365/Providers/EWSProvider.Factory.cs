using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.DTO;
using Serilog;

namespace JalveBex.Core.Office365.Providers;

/// <summary>
/// The EWS provider under the name most tasks ask for: the factory makes an
/// <see cref="EWSProviderLegacy"/>, which serves <see cref="IEWSProvider"/> as well (both interfaces
/// hold the same members). EWSProvider.7.cs, which declares this factory beside another version of
/// GetSynchronizedItemsAsync that nothing calls, is left out of the build.
/// </summary>
public static class EWSProvider
{
    public delegate IEWSProvider Factory(ILogger logger, JalveBex.Core.DTO.Configuration appConfig,
        MSGraphConfig graphConfig, string email, FeatureHelper featureHelper);
}
