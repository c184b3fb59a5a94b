// Stand-in for the Team Explorer install's Microsoft.TeamFoundation.Common: only what TFSWorkItemLink calls.
namespace Microsoft.TeamFoundation
{
    public static class ArtifactLinkIds
    {
        /// <summary>
        /// The registered name of the link type from a work item to a changeset.
        /// </summary>
        public const string Changeset = "Fixed in Changeset";
    }
}
