// Stand-in for the Team Explorer install's Microsoft.TeamFoundation.VersionControl.Client: only what
// TFSWorkItemLink calls. The changesets are the <changeset Id="N"/> elements of the collection file.
using System;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    public class VersionControlServer
    {
        private readonly Uri collection;

        public VersionControlServer(Uri collection)
        {
            this.collection = collection;
        }

        public Changeset GetChangeset(int changesetId)
        {
            return GetChangeset(changesetId, false, false);
        }

        /// <summary>
        /// Null where the collection has no such changeset; the file holds no changes to include.
        /// </summary>
        public Changeset GetChangeset(int changesetId, bool includeChanges, bool includeDownloadInfo)
        {
            bool found = XDocument.Load(collection.LocalPath).Root.Elements("changeset").Any(c => (int)c.Attribute("Id") == changesetId);

            return found ? new Changeset(changesetId) : null;
        }
    }

    public class Changeset
    {
        public Changeset(int changesetId)
        {
            ArtifactUri = new Uri("vstfs:///VersionControl/Changeset/" + changesetId);
        }

        public Uri ArtifactUri { get; }
    }
}
