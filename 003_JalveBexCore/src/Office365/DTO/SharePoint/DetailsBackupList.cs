/*
 * Pairs a Graph list with a SharePoint client ChangeType action; both are fixed at construction.
 */
using Microsoft.SharePoint.Client;

namespace JalveBex.Core.Office365.DTO.SharePoint
{
    public class DetailsBackupList
    {
        public DetailsBackupList(Microsoft.Graph.List list, ChangeType action)
        {
            List = list;
            Action = action;
        }

        public Microsoft.Graph.List List { get; }
        public ChangeType Action { get; }
    }
}
