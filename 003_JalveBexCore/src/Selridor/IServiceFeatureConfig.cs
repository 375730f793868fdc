/*
 * Identifies one configured feature by its ID and name.
 */
namespace JalveBex.Core.Selridor
{
    public interface IServiceFeatureConfig
    {
        string FeatureId { get; }
        string FeatureName { get; }
    }
}
