/*
 * Uses reflection over a list of types to find classes marked as service providers and classes
 * marked as features. It builds a registration for each one, with metadata created through that
 * metadata type's parameterless constructor. Each feature is linked to the provider type named in
 * its attribute. The assembly overload only resolves a version and then calls the type overload.
 * Feature names must be unique within one provider, and service names must be unique across the
 * whole scan; otherwise an InvalidOperationException is thrown. A provider with no features still
 * gets a registration with an empty feature list, and a warning is logged.
 */
using System.Collections.Immutable;
using System.Reflection;
using Serilog;

namespace JalveBex.Core.Infrastructure.Feature;

/// <summary>
/// Scans target assembly for services and features
/// </summary>
public class Scanner
{
    /// <summary>
    /// Creates new assembly scanner instance
    /// </summary>
    /// <param name="logger"><see cref="ILogger"/> instance</param>
    public Scanner(ILogger logger)
    {
        Logger = logger;
    }

    /// <summary>
    /// Reference to a logger instance
    /// </summary>
    private ILogger Logger { get; }

    /// <summary>
    /// Discovers feature definitions based on provided type collection
    /// </summary>
    /// <param name="types">Collection of types</param>
    /// <returns>Collection of features</returns>
    private static ImmutableDictionary<Type, ImmutableArray<Registration<FeatureMetadata>>> /* key = service provider type */
        DiscoverFeatures(IEnumerable<Type> types) =>
            types
                .Select(t => (type: t, attribute: t.GetCustomAttribute<FeatureAttribute>()))
                .Where(tuple => tuple.attribute != null)
                .Select(
                    feat =>
                    {
                        var (type, attribute) = feat;

                        if (attribute == null)
                            throw new NullReferenceException($"Metadata attribute is missing when scanning feature type: {type}");

                        // The interface is looked up by its simple name, so the check passes for
                        // any implemented interface whose name is IFeature.
                        if (type.GetInterface(nameof(IFeature)) == null)
                            throw new InvalidOperationException($"Feature type {type} must implement {typeof(IFeature)} interface");

                        var t = attribute.MetadataType;
                        // Each registration gets its own metadata instance. When the created
                        // object is not a FeatureMetadata, the as-cast yields null, and the next
                        // check turns that into an exception whose Data holds both the scanned
                        // type and the metadata type.
                        var metadata = Activator.CreateInstance(t) as FeatureMetadata;
                        if (metadata == null)
                            throw new InvalidOperationException($"Type {t} is not a feature metadata type")
                            {
                                Data =
                                {
                                    ["Type"] = type,
                                    ["GenericMetadataType"] = t
                                }
                            };

                        // Pairs the registration with the provider type from the attribute.
                        // GroupBy then collects all features that name the same provider type into
                        // one array under that type, keeping their discovery order.
                        return (serviceProvider: attribute.ServiceProviderType, reg: new Registration<FeatureMetadata>(type, metadata));
                    })
                .GroupBy(k => k.serviceProvider, k => k.reg)
                .ToImmutableDictionary(
                    grp => grp.Key,
                    grp => grp.Select(g => g).ToImmutableArray());

    /// <summary>
    /// Discovers service provider definitions based on provided type collection
    /// </summary>
    /// <param name="types">Collection of types</param>
    /// <returns>Collection of services</returns>
    private static ImmutableArray<Registration<ServiceMetadata>> DiscoverServices(IEnumerable<Type> types) =>
        types
            .Select(t => (type: t, attribute: t.GetCustomAttribute<ServiceProviderAttribute>()))
            .Where(tuple => tuple.attribute != null)
            .Select(
                svc =>
                {
                    var (type, attribute) = svc;

                    if (attribute == null)
                        throw new NullReferenceException($"Metadata attribute is missing when scanning service type: {type}");

                    if (type.GetInterface(nameof(IServiceProvider)) == null)
                        throw new InvalidOperationException($"Service provider type {type} must implement {typeof(IServiceProvider)} interface");

                    var t = attribute.MetadataType;
                    // Built the same way as feature metadata. ServiceProviderAttribute has already
                    // required a ServiceMetadata subtype with a public parameterless constructor.
                    var metadata = Activator.CreateInstance(t) as ServiceMetadata;
                    if (metadata == null)
                        throw new InvalidOperationException($"Type {t} is not a service metadata type")
                        {
                            Data =
                            {
                                ["Type"] = type,
                                ["GenericMetadataType"] = t
                            }
                        };

                    // Services are not grouped: there is one registration per attributed type, in
                    // input order.
                    return new Registration<ServiceMetadata>(type, metadata);
                })
            .ToImmutableArray();
        
    /// <summary>
    /// Runs scanning on assembly basis and returns features and services
    /// </summary>
    /// <param name="assembly">Assembly object</param>
    /// <param name="version">Assembly version</param>
    /// <returns>Services and features details</returns>
    public ImmutableArray<ServiceProviderRegistration> Scan(Assembly assembly, Version? version = null)
    {
        Logger.Verbose("{@Info} Running assembly scanning", new
        {
            Info = nameof(Scanner)
        });
            
        // An explicit version takes priority; otherwise the assembly's own version is used. An
        // assembly without a version stops the scan with an exception.
        version ??= assembly.GetName().Version;
            
        if(version is null)
            throw new NullReferenceException("Assembly version is not defined");

        // GetTypes returns all types defined in the assembly, public or not, so attributed
        // non-public classes are scanned too.
        return Scan(assembly.GetTypes(), version);
    }

    /// <summary>
    /// Discovers services and features based on provided type collection
    /// </summary>
    /// <param name="types">Collection of types</param>
    /// <param name="version">Assembly version</param>
    /// <returns>Services and features details</returns>
    /// <exception cref="InvalidOperationException"></exception>
    public ImmutableArray<ServiceProviderRegistration> Scan(Type[] types, Version version)
    {
        Logger.Verbose("{@Info} Scanning types for features and services", new
        {
            Info = nameof(Scanner),
            Count = types.Length
        });

        // Both discovery passes read the same array. Features come back keyed by provider type, so
        // each service can fetch its own features with one lookup.
        var services = DiscoverServices(types);
        var features = DiscoverFeatures(types);

        // The ToList at the end runs the whole projection now. The per-service name checks and
        // warnings below therefore run exactly once, before the service-name check that follows.
        var svcs = services
            .Select(
                svc =>
                {
                    // The lookup key is the service class itself, so only features whose attribute
                    // names exactly this type are attached to it. Features keyed to a type with no
                    // discovered service appear in no returned registration.
                    if (features.TryGetValue(svc.Type, out var serviceFeatures))
                    {
                        // FeatureName values compare by their string, case-sensitively. For
                        // example, two feature classes both named Mail under one provider fail the
                        // scan, and the provider plus both feature types are recorded in the
                        // exception's Data.
                        var repeatedFeature = serviceFeatures
                            .GroupBy(f => f.Metadata.Name)
                            .FirstOrDefault(grp => grp.Count() > 1);
                        if (repeatedFeature != null)
                        {
                            var ex = new InvalidOperationException($"Feature with the same name has been discovered more than once: {repeatedFeature.Key}")
                            {
                                Data =
                                {
                                    ["Component"] = nameof(Scanner),
                                    ["Service"] = new { svc.Metadata.Name, svc.Type },
                                    ["Feature"] = new
                                    {
                                        Name = repeatedFeature.Key,
                                        Types = repeatedFeature.Select(d => d.Type).ToList()
                                    }
                                }
                            };
                            throw ex;
                        }
                        return new ServiceProviderRegistration(svc, serviceFeatures, version);
                    }
                    else
                    {
                        // A provider with no matching features is still registered, with an empty
                        // feature array, after a warning that names it.
                        Logger.Warning("{@Info} There were no matching features discovered for a service provider: {@Service}", new
                        {
                            Info = nameof(Scanner)
                        }, new
                        {
                            Service = new { svc.Metadata.Name, svc.Type }
                        });
                        return new ServiceProviderRegistration(svc, ImmutableArray<Registration<FeatureMetadata>>.Empty, version);
                    }
                })
            .GroupBy(reg => reg.Registration.Metadata.Name).ToList();

        // Service names are compared across all providers in the scan. The first name held by more
        // than one provider aborts the scan, and the exception lists every type that used that
        // name.
        var repeatedService = svcs.FirstOrDefault(grp => grp.Count() > 1);
        if (repeatedService != null)
        {
            var ex = new InvalidOperationException($"Service provider with the same name has been discovered more than once: {repeatedService.Key}")
            {
                Data =
                {
                    ["Component"] = nameof(Scanner),
                    ["Service"] = new
                    {
                        Name = repeatedService.Key,
                        Types = repeatedService.Select(grp => grp.Registration.Type).ToList()
                    }
                }
            };
            throw ex;
        }

        // Once past the check, each group holds a single registration. Flattening therefore yields
        // one entry per provider, in the order the services were discovered.
        return svcs
            .SelectMany(grp => grp)
            .Select(
                provider =>
                {
                    // Logging happens while the final array is built: one entry per provider,
                    // followed by one entry per feature of that provider.
                    Logger.Information("{@ServiceProvider} Loaded service provider", new
                    {
                        ServiceProvider = provider.Registration.Metadata.Name.ToString(),
                        Type = provider.Registration.Type
                    });

                    foreach (var providerFeature in provider.Features)
                        Logger.Information("{@ServiceProvider} Loaded feature: {@Feature}", new
                        {
                            ServiceProvider = provider.Registration.Metadata.Name.ToString()
                        }, new
                        {
                            Name = providerFeature.Metadata.Name.ToString(),
                            Type = providerFeature.Type
                        });

                    return provider;
                })
            .ToImmutableArray();
    }
}
