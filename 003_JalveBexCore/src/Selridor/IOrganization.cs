/*
 * Anything that exposes the GUID string of its organization.
 */
namespace JalveBex.Core.Selridor
{
    public interface IOrganization
    {
        string OrganizationGuid { get; }
    }
}
