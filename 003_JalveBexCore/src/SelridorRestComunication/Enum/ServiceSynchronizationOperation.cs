/*
 * Mirrors the members and values of CloudSynchronizationOperation, yet is a separate type, so
 * converting between them needs a cast.
 */
using System;

namespace JalveBex.Core.SelridorRestComunication.Enum
{
    public enum ServiceSynchronizationOperation
    {
        ASSIGN,
        UNASSIGN
    }
}
