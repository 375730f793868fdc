/*
 * Fluent builder that collects parameter descriptions, one per RequestParameterNames key. Each
 * setter creates a request with the enum name as Name, a fixed value type, Secret false and a
 * default display name used when none is given. It stores the request under its key and returns
 * the builder for chaining. Calling a setter twice keeps only the last entry, so Build never
 * returns duplicate names.
 */
using JalveBex.Core.Infrastructure.Enums;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.Enum;

namespace JalveBex.Core.Infrastructure.Builders;

public class CustomParameterKeyRequestBuilder
{
    /// <summary>
    /// Keyed by parameter name, so each name appears at most once.
    /// </summary>
    private readonly Dictionary<RequestParameterNames, CustomParameterKeyRequest> _items;

    #region DefaultValue

    /// <summary>
    /// Shared static defaults. static readonly fixes only the reference, so the two list defaults
    /// can still be changed in place.
    /// </summary>
    public static readonly string ContainerDefaultValue = string.Empty;
    public static readonly bool DeletedDefaultValue = false;
    public static readonly string DestinationAccountMailDefaultValue = string.Empty;
    public static readonly List<string> ExcludeFromRestoreDefaultValue = new();
    public static readonly bool ForceFullBackupDefaultValue = false;
    public static readonly List<string> IncludeInRestoreDefaultValue = new();
    public static readonly bool OverwriteDefaultValue = false;
    public static readonly string PathDefaultValue = string.Empty;
    public static readonly long PointInTimeDefaultValue = 0;

    #endregion

    public CustomParameterKeyRequestBuilder() => _items = new Dictionary<RequestParameterNames, CustomParameterKeyRequest>();

    /// <summary>
    /// Each call returns a new list of the current entries; the request objects themselves are
    /// shared between lists.
    /// </summary>
    public List<CustomParameterKeyRequest> Build() => _items.Values.ToList();

    /// <summary>
    /// Example: with no argument, Name is "Container", DisplayName is "Container" and the default
    /// is an empty string.
    /// </summary>
    public CustomParameterKeyRequestBuilder SetContainer(string displayName = null)
    {
        _items[RequestParameterNames.Container] = new CustomParameterKeyRequest
        {
            DefaultValue = ContainerDefaultValue,
            DisplayName = displayName ?? "Container",
            Name = RequestParameterNames.Container.ToString(),
            Secret = false,
            ValueType = SelridorValueType.STRING
        };

        return this;
    }

    /// <summary>
    /// Boolean parameter defaulting to false; null displayName falls back to "Restore deleted
    /// files".
    /// </summary>
    public CustomParameterKeyRequestBuilder SetDeleted(string displayName = null)
    {
        _items[RequestParameterNames.Deleted] = new CustomParameterKeyRequest
        {
            DefaultValue = DeletedDefaultValue,
            DisplayName = displayName ?? "Restore deleted files",
            Name = RequestParameterNames.Deleted.ToString(),
            Secret = false,
            ValueType = SelridorValueType.BOOLEAN
        };

        return this;
    }

    /// <summary>
    /// Boolean parameter defaulting to false.
    /// </summary>
    public CustomParameterKeyRequestBuilder SetForceFullBackup(string displayName = null)
    {
        _items[RequestParameterNames.ForceFullBackup] = new CustomParameterKeyRequest
        {
            DefaultValue = ForceFullBackupDefaultValue,
            DisplayName = displayName ?? "Force a full backup",
            Name = RequestParameterNames.ForceFullBackup.ToString(),
            Secret = false,
            ValueType = SelridorValueType.BOOLEAN
        };

        return this;
    }

    /// <summary>
    /// String parameter defaulting to an empty string.
    /// </summary>
    public CustomParameterKeyRequestBuilder SetDestinationAccountMail(string displayName = null)
    {
        _items[RequestParameterNames.DestinationAccountMail] = new CustomParameterKeyRequest
        {
            DefaultValue = DestinationAccountMailDefaultValue,
            DisplayName = displayName ?? "Destination account mail",
            Name = RequestParameterNames.DestinationAccountMail.ToString(),
            Secret = false,
            ValueType = SelridorValueType.STRING
        };

        return this;
    }

    /// <summary>
    /// The caller picks the key and must give a display name, and no DefaultValue is set. Any key
    /// can be reused: SetDestinationResource(RequestParameterNames.Path, "X") replaces the SetPath
    /// entry and drops its default.
    /// </summary>
    public CustomParameterKeyRequestBuilder SetDestinationResource(RequestParameterNames requestParameter, string displayName)
    {
        _items[requestParameter] = new CustomParameterKeyRequest
        {
            DisplayName = displayName,
            Name = requestParameter.ToString(),
            Secret = false,
            ValueType = SelridorValueType.STRING
        };

        return this;
    }

    /// <summary>
    /// String-array parameter whose default is the shared empty list.
    /// </summary>
    public CustomParameterKeyRequestBuilder SetExcludeFromRestore(string displayName = null)
    {
        _items[RequestParameterNames.ExcludeFromRestore] = new CustomParameterKeyRequest
        {
            DefaultValue = ExcludeFromRestoreDefaultValue,
            DisplayName = displayName ?? "Exclude from restore",
            Name = RequestParameterNames.ExcludeFromRestore.ToString(),
            Secret = false,
            ValueType = SelridorValueType.STRING_ARRAY
        };

        return this;
    }

    /// <summary>
    /// String-array parameter whose default is the shared empty list.
    /// </summary>
    public CustomParameterKeyRequestBuilder SetIncludeInRestore(string displayName = null)
    {
        _items[RequestParameterNames.IncludeInRestore] = new CustomParameterKeyRequest
        {
            DefaultValue = IncludeInRestoreDefaultValue,
            DisplayName = displayName ?? "Include in restore",
            Name = RequestParameterNames.IncludeInRestore.ToString(),
            Secret = false,
            ValueType = SelridorValueType.STRING_ARRAY
        };

        return this;
    }

    /// <summary>
    /// Boolean parameter defaulting to false.
    /// </summary>
    public CustomParameterKeyRequestBuilder SetOverwrite(string displayName = null)
    {
        _items[RequestParameterNames.Overwrite] = new CustomParameterKeyRequest
        {
            DefaultValue = OverwriteDefaultValue,
            DisplayName = displayName ?? "Overwrite existing files",
            Name = RequestParameterNames.Overwrite.ToString(),
            Secret = false,
            ValueType = SelridorValueType.BOOLEAN
        };

        return this;
    }

    /// <summary>
    /// String parameter defaulting to an empty string.
    /// </summary>
    public CustomParameterKeyRequestBuilder SetPath(string displayName = null)
    {
        _items[RequestParameterNames.Path] = new CustomParameterKeyRequest
        {
            DefaultValue = PathDefaultValue,
            DisplayName = displayName ?? "Path",
            Name = RequestParameterNames.Path.ToString(),
            Secret = false,
            ValueType = SelridorValueType.STRING
        };

        return this;
    }

    /// <summary>
    /// Long parameter defaulting to 0.
    /// </summary>
    public CustomParameterKeyRequestBuilder SetPointInTime(string displayName = null)
    {
        _items[RequestParameterNames.PointInTime] = new CustomParameterKeyRequest
        {
            DefaultValue = PointInTimeDefaultValue,
            DisplayName = displayName ?? "Point-in-time",
            Name = RequestParameterNames.PointInTime.ToString(),
            Secret = false,
            ValueType = SelridorValueType.LONG
        };

        return this;
    }
}
