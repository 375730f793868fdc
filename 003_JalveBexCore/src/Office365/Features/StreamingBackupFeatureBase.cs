/*
 * Adds nothing to BackupFeatureBase; it passes the stage provider, feature helper and REST service
 * straight to the base constructor.
 */
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Office365.Providers.StageProviders;
using JalveBex.Core.Services.Api;

namespace JalveBex.Core.Office365.Features;

public class StreamingBackupFeatureBase(IStageProvider stageProvider, FeatureHelper featureHelper, IPublicCloudRestService restService) : BackupFeatureBase(stageProvider, featureHelper, restService)
{
}
