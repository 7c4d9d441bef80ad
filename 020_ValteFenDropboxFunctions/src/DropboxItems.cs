/*
 * Enumerates a Dropbox folder's entries for the BaseItems framework. Construction calls Init and
 * then Reset, so creating an instance fetches the folder metadata straight away. Reset starts
 * enumerating that metadata's Contents. MoveNext skips entries until the inherited filter accepts
 * one, based on name, directory flag and size.
 */
using ValteFen.Factories;
using ValteFen.Functions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dropbox.RestApi;
using Dropbox.RestApi.Support;

namespace ValteFenDropbox.Functions
{
    public class DropboxItems : BaseItems
    {
        // Metadata
        protected System.Collections.IEnumerator MetaEnumerator;
        /// <summary>
        /// Metadata returned by the most recent Reset.
        /// </summary>
        public FolderInfoItem FolderInfo { get; set; }

        public DropboxItems(IFolder folder, FilterBy by = FilterBy.All, string find = "*")
        {
            Init(folder, by, find);
            Reset();
        }

        /// <summary>
        /// Only drops references and sets Disposed; no API resource is released.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!Disposed && MetaEnumerator != null)
            {
                MetaEnumerator = null;
            }

            Item = null;

            Disposed = true;
        }

        protected override IItem CreateFolderItem(string name)
        {
            return new DropboxFolder(name, Folder);
        }

        protected override IItem CreateFileItem(string name, ulong bytes)
        {
            return new DropboxFile(name, Folder, bytes);
        }

        /// <summary>
        /// Uses the last path segment, splitting on either slash, so "/Photos/a.jpg" gives "a.jpg".
        /// A Bytes value that does not parse counts as 0.
        /// </summary>
        protected bool MatchFilter(FileInfoItem item)
        {
            var tokens = item.Path.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            var name = tokens.Last();

            ulong bytes = 0;
            if (!ulong.TryParse(item.Bytes, out bytes))
            {
                bytes = 0;
            }

            return MatchFilter(name, item.IsDir, bytes);
        }

        /// <summary>
        /// Returns true only when a matching entry is found and Item is non-null. When the
        /// enumerator runs out, the result is false.
        /// </summary>
        public override bool MoveNext()
        {
            bool match = false;

            if (MetaEnumerator != null && MetaEnumerator.MoveNext())
            {
                while (!(match = MatchFilter(MetaEnumerator.Current as FileInfoItem)))
                {
                    if (!MetaEnumerator.MoveNext())
                    {
                        break;
                    }
                }
            }

            return match && Item != null;
        }

        public override void Reset()
        {
            MetaEnumerator = null;
            Item = null;
            // Every reset makes a new API call, with a limit argument of 25000.
            FolderInfo = DropboxAPI.GetFolderMetadata(Folder.Session, Folder.FullName, 25000, null, true);
            MetaEnumerator = FolderInfo.Contents.GetEnumerator();
        }
    }
}
