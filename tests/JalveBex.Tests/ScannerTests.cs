/*
 * Feeds the Scanner a list of types and a version, then checks how it groups feature types under
 * the service named in their Feature attribute. Two feature classes with the same FeatureName
 * under one service make Scan throw. A service type given alone still yields one registration,
 * with its metadata name and an empty feature list. The nested classes are only input for the
 * scan: their metadata arrays are empty and their members do nothing.
 */
using System.Collections.Immutable;
using Akka.Streams;
using JalveBex.Core.Infrastructure.Diagnostics;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Office365.Infrastructure.Handlers;
using JalveBex.Core.Services.Api;
using JalveBex.Core.Tasks;
using Serilog;
using Xunit;
using IServiceProvider = JalveBex.Core.Infrastructure.Feature.IServiceProvider;

namespace JalveBex.Tests;

public class ScannerTests
{
    [Fact]
    public void A_feature_name_found_twice_under_one_service_stops_the_scan_and_a_service_without_features_is_kept()
    {
        var scanner = new Scanner(new LoggerConfiguration().CreateLogger());

        // FirstFeature and SecondFeature both use TestFeatureMetadata, so both carry the name
        // "SAME NAME" under TestService.
        Assert.Throws<InvalidOperationException>(() =>
            scanner.Scan([typeof(TestService), typeof(FirstFeature), typeof(SecondFeature)], new Version(1, 0)));

        // The same scanner instance is reused after the failed scan, and this time it is given
        // only the service type.
        var registrations = scanner.Scan([typeof(TestService)], new Version(1, 0));
        Assert.Equal("Test service", Assert.Single(registrations).Registration.Metadata.Name.ToString());
        Assert.Empty(registrations[0].Features);
    }

    public sealed class TestServiceMetadata() : ServiceMetadata(new ServiceName("Test service"), ImmutableArray<JalveBex.Core.Selridor.DTO.Request.CustomParameterKeyRequest>.Empty);

    public sealed class TestFeatureMetadata() : FeatureMetadata(new FeatureName("SAME NAME"), "container", false, ImmutableArray<JalveBex.Core.Selridor.DTO.Request.CustomParameterKeyRequest>.Empty);

    [ServiceProvider(typeof(TestServiceMetadata))]
    public sealed class TestService : IServiceProvider
    {
        public ILogger Logger { get; set; } = null!;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// A shared base so that both feature classes implement IFeature. Its execute and dispose
    /// members return completed tasks at once.
    /// </summary>
    public abstract class TestFeature : IFeature
    {
        public ILogger Logger { get; set; } = null!;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        public Task ExecuteTaskAsync(ICloudTask cloudTask, IPublicCloudRestService restService, JalveBex.Core.DTO.Configuration configuration,
            ErrorHandler errorHandler, ITaskProgressSender taskProgressSender, ActorMaterializer actorMaterializer) => Task.CompletedTask;
    }

    [Feature(typeof(TestFeatureMetadata), typeof(TestService))]
    public sealed class FirstFeature : TestFeature;

    [Feature(typeof(TestFeatureMetadata), typeof(TestService))]
    public sealed class SecondFeature : TestFeature;
}
