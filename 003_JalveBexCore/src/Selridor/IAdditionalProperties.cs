/*
 * Extra task inputs: a property map keyed by AdditionalProperties, a stage path and a list of
 * storage configuration strings.
 */
using JalveBex.Core.Selridor.Enum;

using System.Collections.Generic;

namespace JalveBex.Core.Selridor
{
    public interface IAdditionalProperties
    {
        Dictionary<AdditionalProperties, object> AdditionalProperties { get; }
        string StagePath { get; }
        List<string> StorageConfigs { get; }
    }
}
