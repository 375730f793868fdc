/*
 * Carries a directory count, a file count and an untyped, string-keyed dictionary of extra values.
 */
using System.Collections.Generic;

namespace JalveBex.Core.Selridor.DTO
{
    public class ProtectedObjectCountDetails
    {
        public int DirsCount { get; set; }

        public int FilesCount { get; set; }

        public IDictionary<string, object> AdditionalData { get; set; }
    }
}
