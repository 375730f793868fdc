/*
 * Finds service providers and their features among a set of types by reading attributes, then
 * pairs each provider with the features registered to it. Services are types marked with
 * ServiceProviderAttribute; features are types marked with FeatureAttribute and grouped by the
 * provider type their attribute names. Each marked type gets a metadata instance created from its
 * attribute's metadata type. Scan throws on a repeated feature name within one provider or a
 * repeated provider name; otherwise it logs each provider and feature and returns one registration
 * per provider, stamped with the version.
 */
using System.Collections.Immutable;
using System.Reflection;
using Serilog;

namespace JalveBex.Core.Feature;

public class Scanner
{
    public Scanner(ILogger logger)
    {
        Logger = logger;
    }

    private ILogger Logger { get; }

    /// <summary>
    /// Keys features by the ServiceProviderType in their attribute, so that Scan can look them up
    /// by each service's own type.
    /// </summary>
    private static ImmutableDictionary<Type, ImmutableArray<Registration<FeatureMetadata>>> DiscoverFeatures(
        IEnumerable<Type> types)
    {
        // Pairs each type with its FeatureAttribute, which is null when absent, and keeps only
        // marked types, so unmarked types are skipped without error.
        return types.Select(t => (Type: t, Attribute: t.GetCustomAttribute<FeatureAttribute>()))
            .Where(tuple => tuple.Attribute != null)
            .Select(feat =>
            {
                (Type? type, FeatureAttribute? attribute) = feat;
                if (attribute == null)
                {
                    throw new NullReferenceException(
                        $"Metadata attribute is missing when scanning feature type: {type}");
                }

                // GetInterface matches by simple name, so any implemented interface called
                // IFeature passes this check.
                if (type.GetInterface(nameof(IFeature)) == null)
                {
                    throw new InvalidOperationException(
                        $"Feature type {type} must implement {typeof(IFeature)} interface");
                }

                Type metadataType = attribute.MetadataType;
                // Activator needs a public parameterless constructor; a type that constructs but
                // is not a FeatureMetadata becomes null through the as cast and is reported below.
                FeatureMetadata? metadata = Activator.CreateInstance(metadataType) as FeatureMetadata;
                if (metadata == null)
                {
                    var ex = new InvalidOperationException(
                        $"Type {metadataType} is not a feature metadata type")
                    {
                        Data =
                        {
                            ["Type"] = type,
                            ["GenericMetadataType"] = metadataType
                        }
                    };
                    throw ex;
                }

                // The provider type is the grouping key; within each group, features keep the
                // order of the input types.
                return (attribute.ServiceProviderType, new Registration<FeatureMetadata>(type, metadata));
            })
            .GroupBy(k => k.Item1)
            .ToImmutableDictionary(grp => grp.Key, grp => grp.Select(g => g.Item2).ToImmutableArray());
    }

    /// <summary>
    /// Returns one registration per marked service type, in input order; unlike features, these are
    /// not grouped.
    /// </summary>
    private static ImmutableArray<Registration<ServiceMetadata>> DiscoverServices(IEnumerable<Type> types)
    {
        return types.Select(t => (Type: t, Attribute: t.GetCustomAttribute<ServiceProviderAttribute>()))
            .Where(tuple => tuple.Attribute != null)
            .Select(svc =>
            {
                (Type? type, ServiceProviderAttribute? attribute) = svc;
                if (attribute == null)
                {
                    throw new NullReferenceException(
                        $"Metadata attribute is missing when scanning service type: {type}");
                }

                // Matches by simple name too, so any interface named IServiceProvider satisfies
                // this check.
                if (type.GetInterface(nameof(IServiceProvider)) == null)
                {
                    throw new InvalidOperationException(
                        $"Service provider type {type} must implement {typeof(IServiceProvider)} interface");
                }

                Type metadataType = attribute.MetadataType;
                ServiceMetadata? metadata = Activator.CreateInstance(metadataType) as ServiceMetadata;
                if (metadata == null)
                {
                    var ex = new InvalidOperationException(
                        $"Type {metadataType} is not a service metadata type")
                    {
                        Data =
                        {
                            ["Type"] = type,
                            ["GenericMetadataType"] = metadataType
                        }
                    };
                    throw ex;
                }

                return new Registration<ServiceMetadata>(type, metadata);
            })
            .ToImmutableArray();
    }

    public ImmutableArray<ServiceProviderRegistration> Scan(Assembly assembly, Version? version = null)
    {
        Logger.Verbose("{@Info} Running assembly scanning", new { Component = nameof(Scanner) });
        // An explicit version wins; otherwise the assembly's own version is used, and a missing
        // one throws before any types are read.
        version ??= assembly.GetName().Version;
        if (version == null)
        {
            throw new NullReferenceException("Assembly version is not defined");
        }

        // GetTypes throws ReflectionTypeLoadException if some types fail to load; that exception
        // reaches the caller.
        return Scan(assembly.GetTypes(), version);
    }

    public ImmutableArray<ServiceProviderRegistration> Scan(Type[] types, Version version)
    {
        Logger.Verbose("{@Info} Scanning types for features and services",
            new { Component = nameof(Scanner), TypeCount = types.Length });

        // Both discoveries read the same types independently and are joined below by provider
        // type.
        ImmutableArray<Registration<ServiceMetadata>> services = DiscoverServices(types);
        ImmutableDictionary<Type, ImmutableArray<Registration<FeatureMetadata>>> features = DiscoverFeatures(types);

        List<IGrouping<ServiceName, ServiceProviderRegistration>> duplicatedService = services.Select(svc =>
        {
            // Matches only when the service's own type equals the ServiceProviderType given in a
            // feature attribute.
            if (features.TryGetValue(svc.Type, out ImmutableArray<Registration<FeatureMetadata>> discovered))
            {
                // Feature names only need to be unique within one provider. For example, features
                // named A, B and A under one provider group into A(2) and B(1), and A is reported.
                IGrouping<FeatureName, Registration<FeatureMetadata>>? duplicate = discovered
                    .GroupBy(f => f.Metadata.Name)
                    .FirstOrDefault(grp => grp.Count() > 1);

                if (duplicate != null)
                {
                    var ex = new InvalidOperationException(
                        $"Feature with the same name has been discovered more than once: {duplicate.Key}")
                    {
                        Data =
                        {
                            ["Component"] = nameof(Scanner),
                            ["Service"] = new { svc.Metadata.Name, svc.Type },
                            ["Feature"] = new { Name = duplicate.Key, Types = duplicate.Select(d => d.Type).ToList() }
                        }
                    };
                    throw ex;
                }

                return new ServiceProviderRegistration(svc, discovered, version);
            }

            // No features registered for a service provider
            Logger.Warning("{@Info} There were no matching features discovered for a service provider: {@Service}",
                new { Component = nameof(Scanner) }, new { Service = new { svc.Metadata.Name, svc.Type } });
            // The provider is still returned, with an empty feature list.
            return new ServiceProviderRegistration(svc, ImmutableArray<Registration<FeatureMetadata>>.Empty, version);
        }).GroupBy(reg => reg.Registration.Metadata.Name).ToList();

        // Grouping by service name happens only after every provider's features are checked, so a
        // feature duplicate throws before any provider-name duplicate. Only the first repeated
        // name is reported.
        IGrouping<ServiceName, ServiceProviderRegistration>? duplicatedServies =
            duplicatedService.FirstOrDefault(grp => grp.Count() > 1);
        if (duplicatedServies != null)
        {
            var ex = new InvalidOperationException(
                $"Service provider with the same name has been discovered more than once: {duplicatedServies.Key}")
            {
                Data =
                {
                    ["Component"] = nameof(Scanner),
                    ["Service"] = new
                    {
                        Name = duplicatedServies.Key,
                        Types = duplicatedServies.Select(grp => grp.Registration.Type).ToList()
                    }
                }
            };
            throw ex;
        }

        // Flattening the groups gives back every registration, ordered by each name's first
        // appearance. ToImmutableArray runs the logging once per provider here.
        return duplicatedService.SelectMany(grp => grp).Select(provider =>
        {
            Logger.Information("{@ServiceProvider} Loaded service provider",
                new { ServiceProvider = provider.Registration.Metadata.Name.ToString(), provider.Registration.Type });

            foreach (Registration<FeatureMetadata> feat in provider.Features)
            {
                Logger.Information("{@ServiceProvider} Loaded feature: {@Feature}",
                    new { ServiceProvider = provider.Registration.Metadata.Name.ToString() },
                    new { Name = feat.Metadata.Name.ToString(), feat.Type });
            }

            return provider;
        }).ToImmutableArray();
    }
}
