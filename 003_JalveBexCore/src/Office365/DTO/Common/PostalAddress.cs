/*
 * Holds one postal address as an opt-in JSON object and converts it to and from the Graph
 * PhysicalAddress type. Type is not part of either conversion, so callers set it separately to tag
 * the address.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.Common;

[JsonObject(MemberSerialization.OptIn)]
public class PostalAddress
{
    public const string CityField = "city";
    public const string CountryOrRegionField = "countryOrRegion";
    public const string StateOrProvinceField = "state";
    public const string StreetField = "street";
    public const string TypeField = "type";
    public const string ZipOrPostalCodeField = "postalCode";

    [JsonProperty(PropertyName = CityField)]
    public string? City { get; set; }

    [JsonProperty(PropertyName = CountryOrRegionField)]
    public string? CountryOrRegion { get; set; }

    [JsonProperty(PropertyName = StateOrProvinceField)]
    public string? StateOrProvince { get; set; }

    [JsonProperty(PropertyName = StreetField)]
    public string? Street { get; set; }

    [JsonProperty(PropertyName = TypeField)]
    public string? Type { get; set; }

    [JsonProperty(PropertyName = ZipOrPostalCodeField)]
    public string? ZipOrPostalCode { get; set; }

    /// <summary>
    /// Copies the five address fields into a new Graph PhysicalAddress; Type has no counterpart
    /// here and is dropped.
    /// </summary>
    public Microsoft.Graph.PhysicalAddress ConvertBackToPhysicalAddress()
    {
        return new Microsoft.Graph.PhysicalAddress
               {
                   CountryOrRegion = this.CountryOrRegion,
                   State = this.StateOrProvince,
                   Street = this.Street,
                   PostalCode = this.ZipOrPostalCode,
                   City = this.City
               };
    }

    /// <summary>
    /// Newtonsoft uses this private constructor to create instances during deserialization, while
    /// other code must go through the PhysicalAddress constructor.
    /// </summary>
    [JsonConstructor]
    private PostalAddress()
    {
    }

    /// <summary>
    /// physicalAddress must be non-null because its members are read directly; Type stays null
    /// until an object initializer sets it.
    /// </summary>
    public PostalAddress(Microsoft.Graph.PhysicalAddress physicalAddress)
    {
        CountryOrRegion = physicalAddress.CountryOrRegion;
        StateOrProvince = physicalAddress.State;
        Street = physicalAddress.Street;
        ZipOrPostalCode = physicalAddress.PostalCode;
        City = physicalAddress.City;
    }
}
