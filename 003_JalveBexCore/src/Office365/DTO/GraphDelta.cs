/*
 * Collects the result of one delta pass: changed items, deleted items, the delta token and whether
 * change checking succeeded. A new instance starts with empty lists, an empty token and the flag
 * set to false.
 */
using System.Collections.Generic;

namespace JalveBex.Core.Office365.DTO
{
    public class GraphDelta<ObjType>
    {
        public GraphDelta()
        {
            DeltaItems = new List<ObjType>();
            DeletedItems = new List<ObjType>();
            Token = "";
            SuccessfullCheckingChange = false;
        }
        public List<ObjType> DeltaItems { get; set; }

        public List<ObjType> DeletedItems { get; set; }

        public bool SuccessfullCheckingChange { get; set; }

        public string Token { get; set; }
    }
}
