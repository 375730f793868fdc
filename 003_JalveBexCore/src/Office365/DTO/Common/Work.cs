/*
 * Holds a contact's job details as an opt-in JSON object that SelridorContact stores under
 * "works". Every field is optional and nullable, so an absent JSON property leaves the value null.
 * SelridorContact fills it from a Graph contact and maps null fields back to empty strings.
 */
using Newtonsoft.Json;

namespace JalveBex.Core.Office365.DTO.Common;

[JsonObject(MemberSerialization.OptIn)]
public class Work
{
    public const string AssistantNameField = "assistantName";
    public const string CompanyNameField = "companyName";
    public const string DepartmentField = "department";
    public const string JobTitleField = "jobTitle";
    public const string ManagerField = "manager";
    public const string OfficeLocationField = "officeLocation";
    public const string ProfessionField = "profession";

    [JsonProperty(PropertyName = AssistantNameField)]
    public string? AssistantName { get; set; }

    [JsonProperty(PropertyName = CompanyNameField)]
    public string? CompanyName { get; set; }

    [JsonProperty(PropertyName = DepartmentField)]
    public string? Department { get; set; }

    [JsonProperty(PropertyName = JobTitleField)]
    public string? JobTitle { get; set; }

    [JsonProperty(PropertyName = ManagerField)]
    public string? Manager { get; set; }

    [JsonProperty(PropertyName = OfficeLocationField)]
    public string? OfficeLocation { get; set; }

    [JsonProperty(PropertyName = ProfessionField)]
    public string? Profession { get; set; }
}
