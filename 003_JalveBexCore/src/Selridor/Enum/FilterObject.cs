/*
 * Selects whether a query returns only containers or only items.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace JalveBex.Core.Selridor.Enum
{
    public enum FilterObject
    {
        ONLY_CONTAINERS,
        ONLY_ITEMS
    }
}
