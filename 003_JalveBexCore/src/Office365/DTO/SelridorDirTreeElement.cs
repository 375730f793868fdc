/*
 * Builds an in-memory tree of directories and files for one user at a fixed point in time, fetched
 * from the Selridor REST service. Each node wraps one Element and keeps a link to its parent. It
 * holds its subdirectories as child nodes and its files as plain Elements. LoadChild fetches a
 * single level. LoadChildRecursively walks the whole subtree depth-first, making one service call
 * per directory. After loading, CountChildren totals everything below a node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalveBex.Core.Selridor;
using JalveBex.Core.Selridor.DTO;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;

namespace JalveBex.Core.Office365.DTO
{
    public class SelridorDirTreeElement
    {
        /// <summary>
        /// User whose view is queried; it is passed unchanged to every child node.
        /// </summary>
        private readonly string _userId;

        public SelridorDirTreeElement(Element element, string userId, SelridorDirTreeElement parent, DateTime pointInTime)
        {
            Element = element;
            ChildFolders = new List<SelridorDirTreeElement>();
            ChildFiles = new List<Element>();
            _userId = userId;
            Parent = parent;
            PointInTime = pointInTime;
        }

        public List<Element> ChildFiles { get; }
        public List<SelridorDirTreeElement> ChildFolders { get; }
        public Element Element { get; }
        public SelridorDirTreeElement Parent { get; }
        public DateTime PointInTime { get; }

        /// <summary>
        /// Counts every descendant, folders and files alike, but not this node itself. Example: two
        /// files plus one subfolder holding three files gives 2 + 1 + 3 = 6.
        /// </summary>
        public int CountChildren()
        {
            var countChildren = 0;
            countChildren += ChildFiles.Count;
            foreach (var child in ChildFolders)
            {
                countChildren++;
                countChildren += child.CountChildren();
            }

            return countChildren;
        }

        public void LoadChild(IPublicSelridorRestService selridorRestService)
        {
            // A file has no children, so no service call is made for it.
            if (Element.ElementType != JalveBex.Core.Selridor.Enum.FileType.DIRECTORY) return;
            ChildFolders.Clear();

            // The listing path is the element's Path joined to its DisplayName with a slash. For
            // example, Path "/Docs" and name "Reports" give "/Docs/Reports".
            var path = Element.Path + "/" + Element.DisplayName;

            // The node's PointInTime is passed, so the listing reflects the same snapshot as the
            // parent.
            var newElements = selridorRestService.GetSelridorFiles(_userId, path, PointInTime, false);

            foreach (var child in newElements.Where(c => c.ElementType == Selridor.Enum.FileType.DIRECTORY))
                ChildFolders.Add(new SelridorDirTreeElement(child, _userId, this, PointInTime));

            foreach (var child in newElements.Where(c => c.ElementType == Selridor.Enum.FileType.FILE))
                ChildFiles.Add(child);
        }

        /// <summary>
        /// Works like LoadChild, but loads each new folder's subtree before moving to the next
        /// folder. The call returns only after the whole subtree below this node is loaded.
        /// </summary>
        public void LoadChildRecursively(IPublicSelridorRestService selridorRestService)
        {
            if (Element.ElementType != Selridor.Enum.FileType.DIRECTORY) return;
            ChildFolders.Clear();

            var path = Element.Path + "/" + Element.DisplayName;

            var newElements = selridorRestService.GetSelridorFiles(_userId, path, PointInTime, false);

            foreach (var child in newElements.Where(c => c.ElementType == Selridor.Enum.FileType.DIRECTORY))
            {
                var selridorDirTreeElement = new SelridorDirTreeElement(child, _userId, this, PointInTime);
                ChildFolders.Add(selridorDirTreeElement);
                selridorDirTreeElement.LoadChildRecursively(selridorRestService);
            }

            foreach (var child in newElements.Where(c => c.ElementType == Selridor.Enum.FileType.FILE))
                ChildFiles.Add(child);
        }
    }
}
