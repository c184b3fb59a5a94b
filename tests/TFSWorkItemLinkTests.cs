/*
 * Runs TFSWorkItemLink32 against file-backed collections, each test on its own temp copy of
 * collection.xml made by Collection() and opened by Connected(), which asserts that InitializeURI
 * returns 1. The static constructor points Mono's registry at a fresh temp directory and writes
 * the InstallDir value that InitializeURI looks for. Tests run one at a time because the
 * no-install test deletes that value and then puts one back.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using TFSWorkItemLink;
using Xunit;

// One registry and one install for the whole run: the no-install test takes the value away for a while.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TFSWorkItemLink.Tests
{
    public class TFSWorkItemLinkTests
    {
        /// <summary>
        /// The same key is opened by its subkey path when the value is deleted, so a change here
        /// must be made there as well.
        /// </summary>
        private const string VisualStudioKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\VisualStudio\\10.0";

        /// <summary>
        /// Mono reads MONO_REGISTRY_PATH once, at the first registry access, so it is set before that.
        /// </summary>
        static TFSWorkItemLinkTests()
        {
            // The GUID gives each run its own registry directory, and the same path is stored as
            // InstallDir.
            string registry = Path.Combine(Path.GetTempPath(), "TFSWorkItemLink.Tests." + Guid.NewGuid());
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
            Registry.SetValue(VisualStudioKey, "InstallDir", registry);
        }

        /// <summary>
        /// A copy of the sample collection in which "ann" is the account the tests run as (@me).
        /// </summary>
        private static string Collection()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            // The account "ann" becomes the current user so that @me conditions match her items.
            // The returned absolute file: URI is what InitializeURI takes and what ConnectionURI
            // hands back.
            File.WriteAllText(path, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "collection.xml")).Replace("\"ann\"", "\"" + Environment.UserName + "\""));
            return new Uri(path).AbsoluteUri;
        }

        private static TFSWorkItemLink32 Connected(string uri)
        {
            TFSWorkItemLink32 tfsWorkItemLink = new TFSWorkItemLink32();
            Assert.Equal(1, tfsWorkItemLink.InitializeURI(uri));
            return tfsWorkItemLink;
        }

        private static string Ids(string records)
        {
            // Keeps the first tab-separated field of each comma-separated record, so
            // "\"1\tLogin…\",\"2\t…\"" gives "1 2".
            return String.Join(" ", records.Split(',').Select(r => r.Trim('"').Split('\t')[0]));
        }

        [Fact]
        public void InitializeURIConnectsToTheCollection()
        {
            string uri = Collection();
            TFSWorkItemLink32 tfsWorkItemLink = Connected(uri);

            Assert.True(tfsWorkItemLink.URLInitialized());
            Assert.Equal(uri, tfsWorkItemLink.ConnectionURI());
        }

        [Fact]
        public void InitializeURIFailsWithoutInstallURIOrCollection()
        {
            string uri = Collection();
            TFSWorkItemLink32 tfsWorkItemLink = Connected(uri);

            // After these two failures, the earlier connection URI is still reported.
            Assert.Equal(-1, tfsWorkItemLink.InitializeURI(""));
            Assert.Equal(-1, tfsWorkItemLink.InitializeURI(uri + ".missing"));
            Assert.Equal(uri, tfsWorkItemLink.ConnectionURI());

            Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\Microsoft\\VisualStudio\\10.0", true).DeleteValue("InstallDir");
            try
            {
                tfsWorkItemLink = new TFSWorkItemLink32();
                Assert.Equal(-1, tfsWorkItemLink.InitializeURI(uri));
                // Two parts means "version not found" appears exactly once in the error.
                string[] parts = tfsWorkItemLink.LastError().Split(new[] { "version not found" }, StringSplitOptions.None);
                Assert.Equal(2, parts.Length);
            }
            finally
            {
                // This puts an InstallDir value back so that tests running later still find one.
                Registry.SetValue(VisualStudioKey, "InstallDir", "restored");
            }
        }

        [Fact]
        public void LinkAndUnLinkWorkItemAndChangeset()
        {
            string uri = Collection();

            // The first link succeeds and writes its history note into the file.
            Assert.Equal(1, Connected(uri).LinkWorkItemToChangeset(1, 12, false, ""));
            Assert.Contains("Automatically associated with changeset 12", File.ReadAllText(new Uri(uri).LocalPath));

            TFSWorkItemLink32 tfsWorkItemLink = Connected(uri);
            // Linking the same pair again fails. Unlinking then succeeds once, and a fresh
            // connection sees the link gone, so a second unlink fails. After that, the link can be
            // made again.
            Assert.Equal(-1, tfsWorkItemLink.LinkWorkItemToChangeset(1, 12, false, ""));
            Assert.Equal("Failed to add work item link for changeset", tfsWorkItemLink.LastError());
            Assert.Equal(1, tfsWorkItemLink.UnLinkWorkItemFromChangeset(1, 12));
            Assert.Equal(-1, Connected(uri).UnLinkWorkItemFromChangeset(1, 12));
            Assert.Equal(1, tfsWorkItemLink.LinkWorkItemToChangeset(1, 12, false, ""));
        }

        [Fact]
        public void LinkAndUnLinkFailForUnknownWorkItemOrChangeset()
        {
            TFSWorkItemLink32 tfsWorkItemLink = Connected(Collection());

            Assert.Equal(-1, tfsWorkItemLink.LinkWorkItemToChangeset(99, 12, false, ""));
            Assert.Equal("WorkItem 99 does not exist.", tfsWorkItemLink.LastError());
            Assert.Equal(-1, tfsWorkItemLink.UnLinkWorkItemFromChangeset(1, 99));
            Assert.Equal("ChangeSet 99 does not exist.", tfsWorkItemLink.LastError());
        }

        [Fact]
        public void GetWorkItemsByProjectGivesActiveItemsOfTheCallerOrOfAllUsers()
        {
            TFSWorkItemLink32 tfsWorkItemLink = Connected(Collection());

            // With false, only the caller's active items are returned; with true, the active items
            // of all users.
            Assert.Equal("1", Ids(tfsWorkItemLink.GetWorkItems("Web", false)));
            Assert.Equal("1 2 6", Ids(tfsWorkItemLink.GetWorkItems("Web", true)));
        }

        [Fact]
        public void GetWorkItemsByFilterAppliesEveryCondition()
        {
            string uri = Collection();
            // A quote, a tab reference and a comma go into item 6's title. In the expected record
            // the quotes are doubled and the tab has become a space.
            File.WriteAllText(new Uri(uri).LocalPath, File.ReadAllText(new Uri(uri).LocalPath).Replace("Images load slowly", "Images &quot;load&quot;&#9;slowly, at times"));
            TFSWorkItemLink32 tfsWorkItemLink = Connected(uri);

            Assert.Equal("\"1\tLogin rejects a valid password\tWeb\tBug\tActive\t" + Environment.UserName + "\",\"6\tImages \"\"load\"\" slowly, at times\tWeb\tBug\tActive\tbob\"",
                         tfsWorkItemLink.GetWorkItems("System.WorkItemType = 'Bug',[System.TeamProject] = 'Web'"));
            // An empty filter still yields records with one field per name in WorkItemFields.
            Assert.Equal(tfsWorkItemLink.WorkItemFields().Length, tfsWorkItemLink.GetWorkItems("").Split(',')[0].Split('\t').Length);
        }

        [Fact]
        public void GetWorkItemsByStoredQueryRunsItForEachProject()
        {
            TFSWorkItemLink32 tfsWorkItemLink = Connected(Collection());

            // The projects are separated by '|', and the query runs for each in turn, so Web's
            // items 1 and 6 come before Bob's Shop's item 3.
            Assert.Equal("1 6 3", Ids(tfsWorkItemLink.GetWorkItems("Web|Bob's Shop", "", "Active Bugs")));
        }

        [Fact]
        public void GetWorkItemsProjectRulesAndMissingQuery()
        {
            TFSWorkItemLink32 tfsWorkItemLink = Connected(Collection());

            // "*" takes every project. A missing stored query, an unreadable filter and an
            // uninitialized instance all return the error string.
            Assert.Equal("1 2 3 6", Ids(tfsWorkItemLink.GetWorkItems("*", true)));
            Assert.Equal("3", Ids(tfsWorkItemLink.GetWorkItems("Bob's Shop", true)));
            Assert.Equal("Error retrieving work item list", tfsWorkItemLink.GetWorkItems("Web", "", "Closed Bugs"));
            Assert.Contains("Closed Bugs", tfsWorkItemLink.LastError());
            Assert.Equal("Error retrieving work item list", tfsWorkItemLink.GetWorkItems("State ~ 'Active'"));
            Assert.Equal("Error retrieving work item list", new TFSWorkItemLink32().GetWorkItems("Web", true));
        }
    }
}
