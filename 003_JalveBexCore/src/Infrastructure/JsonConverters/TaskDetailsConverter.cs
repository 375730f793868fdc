/*
 * Reads task-detail JSON into a TaskDetailsDTO, choosing the settings type from the task type and
 * typing the additional-property values. If deserialization fails, it rethrows with the payload
 * attached after masking secret values. Writing goes the other way: each non-null public property
 * becomes a JSON field, named from the first string argument found on its attributes.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using JalveBex.Core.DTO;
using JalveBex.Core.DTO.Config;
using JalveBex.Core.DTO.Download;
using JalveBex.Core.DTO.Groups;
using JalveBex.Core.DTO.Retention;
using JalveBex.Core.DTO.SharePoint;
using JalveBex.Core.DTO.Teams;
using JalveBex.Core.DTO.Users;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Selridor.Enum;
using JalveBex.Core.Office365.DTO;
using static JalveBex.Core.Office365.TaskDetails.ImportTaskDetails;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalveBex.Core.Infrastructure.JsonConverters;

public class TaskDetailsConverter : JsonConverter
{
    public override bool CanConvert(Type objectType)
    {
        return true;
    }

    public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        // Set before parsing so that the catch block always has a string to mask, even when
        // loading fails.
        var contents = "";
        try
        {
            var contentObject = JObject.Load(reader);
            // The payload is compacted because the masking pattern expects no whitespace between
            // tokens. Spaces inside string values are also removed.
            contents = contentObject.ToString(Formatting.None).Replace("\n", "").Replace(" ", "");

            // "guid" and "type" are read without a null check. A missing token therefore fails
            // with a null reference, which is not the exception the catch below handles.
            var retVal = new TaskDetailsDTO()
            {
                Guid = contentObject["guid"].ToObject<string>(),
                State = contentObject["state"]?.ToObject<TaskState>() ?? new TaskState(),
                TaskType = contentObject["type"].ToObject<TaskType>(),
                Options = contentObject["taskOptions"]?.ToObject<TaskOptionsDTO>(),
                AgentConfig = contentObject["agentConfig"]?.ToObject<TaskAgentConfig>(),
            };

            var settingsToken = contentObject["settings"];

            if (settingsToken != null)
            {
                // RETENTION and DELETE share one settings type. Every unlisted type, including
                // IMPORT, falls back to MicrosoftTaskSettingsDTO. A JSON null "settings" value
                // yields null here and triggers the throw.
                retVal.Settings = retVal.TaskType switch
                {
                    TaskType.USER => settingsToken.ToObject<UserTaskSettingsDTO>(),
                    TaskType.SITE => settingsToken.ToObject<SharePointTaskSettingsDTO>(),
                    TaskType.DATA_VERIFICATION => settingsToken.ToObject<DataVerificationTaskSettingsDTO>(),
                    TaskType.TEAMS => settingsToken.ToObject<TeamsTaskSettingsDTO>(),
                    TaskType.GROUP => settingsToken.ToObject<GroupTaskSettingsDTO>(),
                    TaskType.RETENTION => settingsToken.ToObject<RetentionTaskSettingsDTO>(),
                    TaskType.DELETE => settingsToken.ToObject<RetentionTaskSettingsDTO>(),
                    TaskType.DOWNLOAD => settingsToken.ToObject<DownloadTaskSettingsDTO>(),
                    _ => settingsToken.ToObject<MicrosoftTaskSettingsDTO>()
                } ?? throw new InvalidOperationException(
                    $"Can't convert {nameof(TaskDetailsDTO.TaskType)} '{retVal.TaskType}' to any settings");

                // For IMPORT tasks, the "filterUser" value is still a raw JToken after the generic
                // read and is re-read as UserFilterFields. SingleOrDefault throws if more than one
                // setting has that name.
                if (retVal.TaskType == TaskType.IMPORT)
                {
                    var userFilterSetting =
                        retVal.Settings.ServiceConfig.Settings.SingleOrDefault(w => w.Key.Name == "filterUser");
                    if (userFilterSetting != null)
                    {
                        userFilterSetting.Value = ((JToken)userFilterSetting.Value).ToObject<UserFilterFields>();
                    }
                }
            }

            // Always assigned, so callers get an empty dictionary rather than null when the map is
            // absent.
            retVal.AdditionalProperties = new Dictionary<AdditionalProperties, object>();

            // Parse additionalPropertiesMap if it exists
            var additionalPropertiesToken = contentObject["additionalPropertiesMap"];
            if (additionalPropertiesToken != null)
            {
                foreach (var entryToken in additionalPropertiesToken.Children())
                {
                    var entry = (JProperty)entryToken;
                    // Names are matched case-insensitively. An unknown name throws
                    // ArgumentException, and two names differing only in case collide on Add.
                    var key = Enum.Parse<AdditionalProperties>(entry.Name, true);
                    switch (key)
                    {
                        case AdditionalProperties.STORAGE_CONFIGS:
                            retVal.AdditionalProperties.Add(key, entry.Value.ToObject<List<string>>());
                            break;
                        case AdditionalProperties.MAX_EFFECTIVE_SEARCH_TIME:
                        case AdditionalProperties.MIN_IMMUTABLE_DATE:
                            // Values are Unix milliseconds. For example, 86400000 becomes
                            // 1970-01-02 00:00:00 as a UTC DateTime.
                            var date = DateTimeOffset.FromUnixTimeMilliseconds(entry.Value.ToObject<long>()).UtcDateTime;
                            retVal.AdditionalProperties.Add(key, date);
                            break;
                        default:
                            retVal.AdditionalProperties.Add(key, entry.Value.ToObject<string>());
                            break;
                    }

                }
            }

            return retVal;
        }
        catch (JsonSerializationException e)
        {
            // Hide any sensitive data
            const string pattern = @"(?<=[Ss]ecret['""]},['""]value['""]:['""])([a-zA-Z0-9]|\-|\.|_|\~)+(?=['""])";
            // Every matched secret is masked, along with every copy of its text elsewhere in the
            // payload; longer secrets first, so a secret inside another is not masked in part.
            var cleanedContents = new Regex(pattern).Matches(contents).Select(m => m.Value).Distinct()
                .OrderByDescending(secret => secret.Length)
                .Aggregate(contents, (text, secret) => text.Replace(secret, "*****SECRET*****"));

            // The masked payload travels with the exception, and the original error is kept as its
            // inner exception.
            throw new SensitiveDataSerializationException(e.Message, cleanedContents, e);
        }
    }

    /// <summary>
    /// Each property value is serialized with the same serializer, so its settings and converters
    /// apply to nested values.
    /// </summary>
    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        var jsonObject = new JObject();

        // Iterate over all public properties of the object
        foreach (var prop in value.GetType().GetProperties())
        {
            if (!prop.CanRead) continue;

            var propValue = prop.GetValue(value, null);
            if (propValue == null) continue;

            // Get the JSON property name from attributes or fallbacks
            string propName = GetPropertyName(prop);

            // Convert property value to JToken
            jsonObject.Add(propName, JToken.FromObject(propValue, serializer));
        }

        jsonObject.WriteTo(writer);
    }

    /// <summary>
    /// The first non-empty string constructor argument of any attribute wins, so
    /// [JsonProperty("guid")] gives "guid". Attribute order therefore matters. If there is no such
    /// argument, or reading the attributes fails, the CLR name is used.
    /// </summary>
    private static string GetPropertyName(MemberInfo prop)
    {
        try
        {
            foreach (var attr in prop.CustomAttributes)
            {
                foreach (var arg in attr.ConstructorArguments)
                {
                    if (arg.Value is string name && !string.IsNullOrEmpty(name))
                        return name;
                }
            }
        }
        catch
        {
            return prop.Name;
        }

        return prop.Name;
    }
}
