/*
 * Immutable pair of object and version identifiers that names a staged file and a restore request.
 */
namespace JalveBex.Core.Office365.Providers.StageProviders
{
    public sealed class GuidStreamParameters
    {
        public string Guid { get; }
        public string VersionGuid { get; }

        public GuidStreamParameters(string guid,  string versionGuid)
        {
            Guid = guid;
            VersionGuid = versionGuid;
        }
    }
}
