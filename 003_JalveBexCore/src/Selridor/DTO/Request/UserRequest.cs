/*
 * Describes a user for the Selridor API. The constructor fixes the email and external source id;
 * the profile, group, policy and purpose fields are set afterwards by the caller.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.Office365.DTO.Graph;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalveBex.Core.Selridor.DTO.Request
{
    public class UserRequest
    {
        public UserRequest(string? userEmail, string? externalSourceId)
        {
            // Both identifiers are checked before either is assigned, so a null argument throws
            // ArgumentNullException and no instance is created; empty strings still pass.
            ArgumentNullException.ThrowIfNull(userEmail);
            ArgumentNullException.ThrowIfNull(externalSourceId);
            Email = userEmail;
            ExternalSourceId = externalSourceId;
        }

        [JsonProperty("companyRole")]
        public string? CompanyRole { get; set; }

        [JsonProperty("defaultPolicy")]
        public NameAndGuidListRecord? DefaultPolicy { get; set; }

        /// <summary>
        /// The private setter means code outside this class cannot change Email after construction.
        /// </summary>
        [JsonProperty("email")]
        public string? Email { get; private set; }

        [JsonProperty("firstName")]
        public string? FirstName { get; set; }

        /// <summary>
        /// Groups defaults to an empty list, so a user with no groups is sent with an empty array.
        /// </summary>
        [JsonProperty("groups")]
        public List<NameAndGuidListRecord> Groups { get; set; } = [];

        [JsonProperty("lastName")]
        public string? LastName { get; set; }

        [JsonProperty("pager")]
        public string? Pager { get; set; }

        [JsonProperty("password")]
        public string? Password { get; set; }

        [JsonProperty("phoneNumber")]
        public string? PhoneNumber { get; set; }

        [JsonProperty("serviceConfig")]
        public string? ServiceConfig { get; set; }

        /// <summary>
        /// The purpose is written as its enum member name.
        /// </summary>
        [JsonProperty("userPurpose")]
        [JsonConverter(typeof(StringEnumConverter))]
        public UserPurpose UserPurpose { get; set; }

        /// <summary>
        /// GUID of the unique user in CUSTOMER's remote server.
        /// </summary>
        [JsonProperty("externalSourceId")]
        public string? ExternalSourceId { get; set; }
        /// <summary>
        /// CreateDate has no attribute, but the default opt-out mode still serializes it, under its
        /// C# name CreateDate.
        /// </summary>
        public DateTime? CreateDate { get; set; }
    }
}
