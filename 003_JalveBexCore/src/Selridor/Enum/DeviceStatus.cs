/*
 * Device states; declaration order sets each member's number, starting with LOCKED as 0.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using System;

namespace JalveBex.Core.Selridor.Enum
{
    public enum DeviceStatus
    {
        LOCKED,
        PENDING_ACTIVATION,
        PROTECTED,
        UNPROTECTED
    }
}
