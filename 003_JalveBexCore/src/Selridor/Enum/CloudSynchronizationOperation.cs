/*
 * Assign or unassign operation; unlike FileType, no converter attribute is applied here.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using System;

namespace JalveBex.Core.Selridor.Enum
{
    public enum CloudSynchronizationOperation
    {
        ASSIGN,
        UNASSIGN
    }
}
