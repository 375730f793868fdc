/*
 * Builds an in-memory tree of one user's mail folders that mirrors the mailbox hierarchy. Each
 * node holds its folder, its parent, its child nodes and a message list, and computes a
 * slash-separated path from its parent's path when constructed. Children are filled through the
 * email provider either one level at a time or for the whole subtree. CreateFolderInPath walks a
 * slash path, reusing loaded children by display name and creating missing folders through the
 * provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalveBex.Core.Office365.Providers;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.DTO
{
    public class ExchangeDirTreeElement
    {
        /// <summary>
        /// Mailbox owner used in every provider call and handed to each child node.
        /// </summary>
        private readonly string _userId;

        public ExchangeDirTreeElement(MailFolder dir, string userId, ExchangeDirTreeElement parent)
        {
            Dir = dir;
            ChildFolders = new List<ExchangeDirTreeElement>();
            ChildFiles = new List<Message>();
            _userId = userId;
            Parent = parent;
            // Parent is assigned before this call because SetPath reads it; Path is computed once
            // and does not follow later changes to an ancestor.
            SetPath();
        }

        public List<Message> ChildFiles { get; }

        public List<ExchangeDirTreeElement> ChildFolders { get; }

        public MailFolder Dir { get; }

        public ExchangeDirTreeElement Parent { get; }

        public string Path { get; private set; }

        /// <summary>
        /// Only already-loaded children are searched, using an exact, case-sensitive name match.
        /// Otherwise the folder is created under this folder's Id and added as a child, and a null
        /// result from the provider raises ArgumentException.
        /// </summary>
        public ExchangeDirTreeElement CreateChildFolder(IEmailProvider exchangeProvider, string folderName)
        {
            var chFolder = ChildFolders.FirstOrDefault(f => f.Dir.DisplayName == folderName);
            if (chFolder == null)
            {
                var newFolder = exchangeProvider.CreateMailFolder(_userId, Dir.Id, folderName);
                if (newFolder != null)
                {
                    chFolder = new ExchangeDirTreeElement(newFolder, _userId, this);
                    ChildFolders.Add(chFolder);
                }
                else
                    throw new ArgumentException("Cannot create mail folder: " + folderName);
            }
            return chFolder;
        }

        public ExchangeDirTreeElement CreateFolderInPath(IEmailProvider exchangeProvider, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return this;
            }

            // Example: for "A/B" the components are A and B; a loaded child named A matches, "A/"
            // (length plus one) is removed, and the call recurses with "B".
            var components = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            foreach (var childFolder in ChildFolders)
            {
                if (childFolder != null && childFolder.Dir.DisplayName == components[0])
                {
                    // Returning before the Remove matters: a single component such as "A" has no
                    // separator, so removing Length+1 characters would run past the end.
                    if (components.Count == 1)
                    {
                        return childFolder;
                    }

                    path = path.Remove(0, components[0].Length + 1);
                    return childFolder.CreateFolderInPath(exchangeProvider, path);
                }
            }

            // With no loaded match, the first component is found or created through
            // CreateChildFolder and the new node handles the rest; an empty remainder makes that
            // call return the node at once.
            path = components.Count == 1 ? string.Empty : path.Remove(0, components[0].Length + 1);
            return CreateChildFolder(exchangeProvider, components[0]).CreateFolderInPath(exchangeProvider, path);
        }

        /// <summary>
        /// Discards the current children and loads only the direct children, blocking on the async
        /// provider call through Result.
        /// </summary>
        public void LoadChildFolders(IEmailProvider exchangeProvider)
        {
            ChildFolders.Clear();
            var childFolders = exchangeProvider.GetChildMailFoldersAsync(_userId, Dir.Id).Result;
            foreach (var folder in childFolders)
            {
                ChildFolders.Add(new ExchangeDirTreeElement(folder, _userId, this));
            }
        }

        /// <summary>
        /// Same as LoadChildFolders but depth-first over the whole subtree, with one blocking
        /// provider call per folder.
        /// </summary>
        public void LoadChildFoldersRecursively(IEmailProvider exchangeProvider)
        {
            ChildFolders.Clear();
            var childFolders = exchangeProvider.GetChildMailFoldersAsync(_userId, Dir.Id).Result;
            foreach (var folder in childFolders)
            {
                var folderTree = new ExchangeDirTreeElement(folder, _userId, this);
                ChildFolders.Add(folderTree);
                folderTree.LoadChildFoldersRecursively(exchangeProvider);
            }
        }

        /// <summary>
        /// Example: a root folder named Inbox gets "/Inbox", and a child Archive under it gets
        /// "/Inbox/Archive".
        /// </summary>
        public void SetPath()
        {
            if (Parent == null)
            {
                Path = "/" + Dir.DisplayName;
                return;
            }

            Path = Parent.Path + "/" + Dir.DisplayName;
        }
    }
}
