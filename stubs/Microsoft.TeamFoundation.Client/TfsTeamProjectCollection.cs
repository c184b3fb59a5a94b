// Stand-in for the Team Explorer install's Microsoft.TeamFoundation.Client: only what TFSWorkItemLink calls.
// The collection is an XML file, and its URI is a file: URI to it.
using System;

namespace Microsoft.TeamFoundation.Client
{
    public class TfsTeamProjectCollection
    {
        private readonly Uri uri;

        public TfsTeamProjectCollection(Uri uri)
        {
            this.uri = uri;
        }

        /// <summary>
        /// Hands back a service of this collection: the service type is built on the collection's URI.
        /// </summary>
        public object GetService(Type serviceType)
        {
            return Activator.CreateInstance(serviceType, uri);
        }
    }
}
