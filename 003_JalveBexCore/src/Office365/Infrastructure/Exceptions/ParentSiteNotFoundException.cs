/*
 * Exception whose message embeds the given id in brackets; for example, id "42" gives "Parent site
 * [42] not found".
 */
using System;

namespace JalveBex.Core.Office365.Infrastructure.Exceptions;

public class ParentSiteNotFoundException : Exception
{
    public ParentSiteNotFoundException(string id) : base($"Parent site [{id}] not found")
    {
    }
}
