/*
 * Connects to a Team Foundation Server entirely through reflection and `dynamic`, so the client
 * libraries are bound only at run time. InitializeURI reads the registry to find an installed
 * Visual Studio 10.0 or 11.0. It loads the five client assemblies by strong name with the matching
 * version, then creates the project collection, the work item store and the version control server
 * in that order. The link, unlink and query methods all go through the stored store and server
 * objects, so InitializeURI must succeed first. Failures never escape: the methods return -1 or an
 * error string and leave the reason in lastError.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace TFSWorkItemLink
{
    public class TFSWorkItem
    {
        private static string TeamFoundationLib                 = "Microsoft.TeamFoundation, Version={0}, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
        private static string TeamFoundationCommonLib           = "Microsoft.TeamFoundation.Common, Version={0}, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
        private static string TeamFoundationClientLib           = "Microsoft.TeamFoundation.Client, Version={0}, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";        
        private static string TeamFoundationVersionControlLib   = "Microsoft.TeamFoundation.VersionControl.Client, Version={0}, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
        private static string TeamFoundationWorkItemTrackingClientLib = "Microsoft.TeamFoundation.WorkItemTracking.Client, Version={0}, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";

        /// <summary>
        /// True only after InitializeURI has fully succeeded.
        /// </summary>
        private bool    urlInitialized;
        private Uri     tfsConnectionURI;
        private string  connectionURI;
        /// <summary>
        /// The server objects are held as object because their types exist only in the assemblies
        /// loaded at run time. Later calls reach their members through `dynamic` or MethodInfo.
        /// </summary>
        private object  tfs;
        private object  workItemStore;
        private object  versionControlServer;
        /// <summary>
        /// Accumulates error text, with parts often joined by " : ". It stays null until
        /// InitializeURI first resets it to "", so LastError returns null before that call.
        /// </summary>
        private string  lastError;
        private string  teamFoundationVersion;
        private string  teamFoundationInstallPath;
        private Assembly teamFoundationAssembly;
        private Assembly teamFoundationCommonAssembly;
        private Assembly teamFoundationClientAssembly;
        private Assembly teamFoundationVersionControlAssembly;
        private Assembly teamFoundationWorkItemTrackingAssembly;

        /// <summary>
        /// Each loader does nothing once its assembly is cached, so an argument passed then is
        /// ignored. An empty argument selects the default template. A failed load leaves the field
        /// null, so a later call tries again.
        /// </summary>
        private void loadTeamFoundationAssembly(string assemblyString = "")
        {
            if (teamFoundationAssembly == null)
            {                
                if (assemblyString.Length == 0)                
                    assemblyString = TeamFoundationLib;

                teamFoundationAssembly = loadAssembly(assemblyString);
            }
        }
        private void loadTeamFoundationCommonAssembly(string assemblyString = "")
        {
            if (teamFoundationCommonAssembly == null)
            {
                if (assemblyString.Length == 0)
                    assemblyString = TeamFoundationCommonLib;

                teamFoundationCommonAssembly = loadAssembly(assemblyString);
            }
        }
        private void loadTeamFoundationClientAssembly(string assemblyString = "")
        {
            if (teamFoundationClientAssembly == null)
            {
                if (assemblyString.Length == 0)
                    assemblyString = TeamFoundationClientLib;

                teamFoundationClientAssembly = loadAssembly(assemblyString);
            }
        }
        private void loadTeamFoundationVersionControlAssembly(string assemblyString = "")
        {
            if (teamFoundationVersionControlAssembly == null)
            {
                if (assemblyString.Length == 0)
                    assemblyString = TeamFoundationVersionControlLib;

                teamFoundationVersionControlAssembly = loadAssembly(assemblyString);
            }
        }
        private void loadTeamFoundationWorkItemTrackingAssembly(string assemblyString = "")
        {
            if (teamFoundationWorkItemTrackingAssembly == null)
            {
                if (assemblyString.Length == 0)
                    assemblyString = TeamFoundationWorkItemTrackingClientLib;

                teamFoundationWorkItemTrackingAssembly = loadAssembly(assemblyString);
            }
        }

        /// <summary>
        /// All five loads are attempted even when an earlier one fails, so lastError collects every
        /// failure, not just the first.
        /// </summary>
        private bool loadTFSAssemblies()
        {
            lastError = "";

            loadTeamFoundationAssembly();
            loadTeamFoundationClientAssembly();
            loadTeamFoundationCommonAssembly();
            loadTeamFoundationVersionControlAssembly();
            loadTeamFoundationWorkItemTrackingAssembly();

            bool loaded = teamFoundationAssembly != null && teamFoundationClientAssembly != null &&
                          teamFoundationCommonAssembly != null && teamFoundationVersionControlAssembly != null &&
                          teamFoundationWorkItemTrackingAssembly != null;
            
            // Gives, for example, "Failed to load TFS Assemblies : Error loading assembly:
            // <template> : <message>".
            if(!loaded)            
                lastError = "Failed to load TFS Assemblies : " + lastError;
            
            return loaded;
        }
        /// <summary>
        /// Formats the template with teamFoundationVersion, so ValidateInstall must have set the
        /// version first. Load failures append to lastError and return null instead of throwing.
        /// The message quotes the unformatted template.
        /// </summary>
        private Assembly loadAssembly(string assemblyString)
        {
            if (assemblyString.Length > 0)
            {                
                try
                {
                    string resolvedString = String.Format(assemblyString, teamFoundationVersion);
                    Assembly assembly = Assembly.Load(resolvedString);

                    return assembly;
                }
                catch(Exception ex)
                {
                    if (lastError.Length > 0)
                        lastError += " : ";

                    lastError += "Error loading assembly: " + assemblyString + " : " + ex.Message;

                    return null;
                }
            }
            else
            {
                // Unlike the load-failure path, this branch overwrites lastError instead of
                // appending to it.
                lastError = "Assembly name not set";
                return null;
            }
        }
        /// <summary>
        /// Sets teamFoundationInstallPath and teamFoundationVersion together. If neither install is
        /// found, both stay null. The 10.0 key is checked first, so when both versions are
        /// installed, 10.0 is used.
        /// </summary>
        private void ValidateInstall()
        {
            teamFoundationInstallPath = null;
            teamFoundationVersion = null;
            
            // On a 64-bit OS the keys are read from the Wow6432Node view, where 32-bit installs
            // register.
            if (Environment.Is64BitOperatingSystem)
            {
                teamFoundationInstallPath = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\VisualStudio\\10.0\\", "InstallDir", null);
                if (teamFoundationInstallPath == null)
                {
                    teamFoundationInstallPath = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\VisualStudio\\11.0\\", "InstallDir", null);
                    if (teamFoundationInstallPath != null)
                        teamFoundationVersion = "11.0.0.0";
                }
                else
                    teamFoundationVersion = "10.0.0.0";
            }
            else
            {
                teamFoundationInstallPath = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\VisualStudio\\10.0\\", "InstallDir", null);
                if (teamFoundationInstallPath == null)
                {
                    teamFoundationInstallPath = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\VisualStudio\\11.0\\", "InstallDir", null);
                    if (teamFoundationInstallPath != null)
                        teamFoundationVersion = "11.0.0.0";
                }
                else
                    teamFoundationVersion = "10.0.0.0";
            }

            // Only records the problem; InitializeURI decides failure by checking the two fields
            // itself.
            if ((teamFoundationVersion == null) || (teamFoundationInstallPath == null))
            {
                if (lastError.Length > 0)
                    lastError += " : ";
                lastError += "Team Explorer or Visual Studio (2011 or 2012) version not found. Check the Visual Studio installation. : ";
            }
        }

        /// <summary>
        /// Builds TfsTeamProjectCollection through its constructor that takes a Uri. If the
        /// assembly or URI is missing, it returns the current tfs field unchanged. Constructor
        /// exceptions reach the catch block wrapped in TargetInvocationException, so ex.Message may
        /// be the wrapper's message. This method overwrites lastError rather than appending.
        /// </summary>
        private object InstanceOfTfsTeamProjectCollection()
        {
            try
            {
                if ((teamFoundationClientAssembly != null) && (tfsConnectionURI != null))
                {
                    Type type = teamFoundationClientAssembly.GetType("Microsoft.TeamFoundation.Client.TfsTeamProjectCollection");

                    tfs = Activator.CreateInstance(type, tfsConnectionURI);
                }

                return tfs;
            }
            catch(Exception ex)
            {
                lastError = "Failed to create Team Project Collection instance. : " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// The store is built from the URI string, not from the tfs object. tfs only gates the
        /// call, so it must be created first.
        /// </summary>
        private object InstanceOfWorkItemStore()
        {
            Type type;

            try
            {
                if ((teamFoundationWorkItemTrackingAssembly != null) && (tfs != null))
                {
                    type = teamFoundationWorkItemTrackingAssembly.GetType("Microsoft.TeamFoundation.WorkItemTracking.Client.WorkItemStore");
                    workItemStore = Activator.CreateInstance(type, tfsConnectionURI.AbsoluteUri);
                }

                return workItemStore;
            }
            catch (Exception ex)
            {
                lastError = "Failed to create Work Item Store instance. : " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Finds GetService by scanning the collection type's methods for one with a parameter
        /// whose type name is "Type". It then calls it with the VersionControlServer type.
        /// </summary>
        private object InstanceOfVersionControlServer()
        {
            bool    foundMethod = false;

            try
            {
                if ((teamFoundationVersionControlAssembly != null) && (tfs != null))
                {
                    Type    typeVersionControlServer = teamFoundationVersionControlAssembly.GetType("Microsoft.TeamFoundation.VersionControl.Client.VersionControlServer");
                    Type    type                     = teamFoundationClientAssembly.GetType("Microsoft.TeamFoundation.Client.TfsTeamProjectCollection");
                    MethodInfo method                = null;

                    foreach (MethodInfo mi in type.GetMethods())
                    {
                        if (mi.Name == "GetService")
                        {
                            foreach (ParameterInfo pi in mi.GetParameters())
                            {
                                // The inner break leaves only the parameter loop; the foundMethod
                                // check below then leaves the method loop, so the first matching
                                // overload wins.
                                if (pi.ParameterType.Name == "Type")
                                {
                                    foundMethod = true;
                                    method = mi;
                                    break;
                                }
                            }
                        }

                        if (foundMethod)
                            break;
                    }

                    // If no overload matches, versionControlServer keeps its previous value, null
                    // on a first run, and InitializeURI then reports failure.
                    if (foundMethod)
                    {
                        object[] argList = { typeVersionControlServer };

                        versionControlServer = method.Invoke(tfs, argList);
                    }
                }

                return versionControlServer;
            }
            catch (Exception ex)
            {
                lastError = "Failed to create Version Control Server instance. : " + ex.Message;
                return null;
            }
        }
        /// <summary>
        /// Loads nothing; InitializeURI must be called before any server operation.
        /// </summary>
        public TFSWorkItem()
        {
            connectionURI = "";
            urlInitialized = false;
        }

        /// <summary>
        /// A later failed InitializeURI does not reset this to false.
        /// </summary>
        public bool URLInitialized()
        {
            return urlInitialized;
        }

        /// <summary>
        /// Returns 1 when a new changeset link is added and saved, and -1 otherwise, with the
        /// reason in lastError. All member calls are bound at run time, so a missing member or
        /// server error is caught and turned into -1.
        /// </summary>
        public int LinkWorkItemToChangeset(int WorkItemID, int ChangeSetID, bool Resolve, string Comment)
        {
            try
            {
                dynamic store = workItemStore;
                dynamic workItem = store.GetWorkItem(WorkItemID);

                if (workItem != null)
                {
                    dynamic versionControl = versionControlServer;
                    dynamic changeSet = versionControl.GetChangeset(ChangeSetID, true, true);

                    if (changeSet != null)
                    {
                        // The same link object is built by UnLinkWorkItemFromChangeset, so both
                        // methods match links the same way.
                        dynamic workItemLink = changesetLink(store, changeSet);

                        if (workItemLink != null)
                        {
                            // An already existing link gives -1 rather than being added twice.
                            // This check relies on Contains matching the newly built link against
                            // the work item's existing links.
                            if (!workItem.Links.Contains(workItemLink))
                            {
                                workItem.Links.Add(workItemLink);
                                // For changeset 42 the history entry reads "Automatically
                                // associated with changeset 42".
                                workItem.History = "Automatically associated with changeset " + ChangeSetID;
                                // Save sends the new link and history entry to the server; without
                                // it both stay local.
                                workItem.Save();
                                return 1; // Work item link to changeset was added
                            }

                            lastError = "Failed to add work item link for changeset";
                            return -1;
                        }

                        lastError = "Failed to add work item link for changeset";
                        return -1;
                    }

                    lastError = "ChangeSet " + ChangeSetID + " does not exist.";
                    return -1;
                }

                lastError = "WorkItem " + WorkItemID + " does not exist.";
                return -1;
            }
            catch (Exception ex)
            {
                lastError = String.Format("Error linking Work Item Id: {0} to Changeset Id: {1} in TFSWorkitemLink.dll : {2}", WorkItemID, ChangeSetID, ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Builds the "Fixed in Changeset" external link from a work item to the changeset, the one
        /// that LinkWorkItemToChangeset adds and UnLinkWorkItemFromChangeset removes.
        /// </summary>
        private object changesetLink(dynamic store, dynamic changeSet)
        {
            Type artifactType = teamFoundationCommonAssembly.GetType("Microsoft.TeamFoundation.ArtifactLinkIds");
            FieldInfo fieldLoc = artifactType.GetField("Changeset");
            
            // The link type is looked up by its registered name "Fixed in Changeset".
            // If the name is not registered, the indexer throws and the caller's catch block
            // reports it.
            dynamic registeredLinkType = store.RegisteredLinkTypes["Fixed in Changeset"];
            // ExternalLink is built from the registered link type and the changeset's artifact URI
            // string. Activator picks the constructor whose parameters match the runtime types of
            // these two arguments.
            Type externalLinkType = teamFoundationWorkItemTrackingAssembly.GetType("Microsoft.TeamFoundation.WorkItemTracking.Client.ExternalLink");
            object[] arguments = new object[] { registeredLinkType, changeSet.ArtifactUri.AbsoluteUri };
            return Activator.CreateInstance(externalLinkType, arguments);
        }

        /// <summary>
        /// TeamProject may name several projects separated by '|', with empty entries dropped. The
        /// saved query runs once per project, and all records are appended to one result string.
        /// For "A|B", A's records come first, then B's, separated by a comma. If no project names
        /// remain, it returns "".
        /// </summary>
        public string GetWorkItems(string TeamProject, string Folder, string QueryName)
        {
            string      result = "";
            dynamic     queryHierarchyItems = null;
            string[]    tProjects = TeamProject.Split(new Char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

            try
            {
                foreach (string tProject in tProjects)
                {
                    dynamic store = workItemStore;
                    queryHierarchyItems = store.Projects[tProject].QueryHierarchy;

                    // Once Folder defaults to "Team Queries" here, it keeps that value for the
                    // projects that follow.
                    if ((queryHierarchyItems != null) && (Folder.Equals("")))
                        Folder = "Team Queries";

                    // A missing folder or query makes the indexer throw, as does a failed query, and
                    // the catch block reports it. @project stands for the project, quoted as a WIQL string literal.
                    string wiql = queryHierarchyItems[Folder][QueryName].QueryText;
                    // For project O'Neil, "@project" becomes 'O''Neil'. Replace is ordinal and
                    // case-sensitive, so only the exact text "@project" is substituted.
                    result = queryWorkItems(wiql.Replace("@project", "'" + tProject.Replace("'", "''") + "'"), result);
                }
            }
            catch (Exception ex)
            {
                // The error text replaces any records already gathered from earlier projects, so
                // callers must compare the result against this text.
                result = "Error retrieving work item list";
                lastError = result + " : " + ex.Message;
            }

            return result;
        }   

        /// <summary>
        /// Restricts the query to items in the Active state and ANDs each comma-separated part of
        /// Filter onto it. For example, "(A=1),(B=2)" gives "... where (State = 'Active') and (A=1)
        /// and (B=2) Order by ID". The parts are inserted as WIQL unchanged, so a comma inside one
        /// condition also splits it.
        /// </summary>
        public string GetWorkItems(string Filter)
        {            
            string result = "";
            string wiql = "Select ID, Title, System.TeamProject, System.AssignedTo, System.WorkItemType from WorkItem where (State = 'Active')";
            
            if (!String.IsNullOrWhiteSpace(Filter))
            {
                string[] filters = Filter.Split(',');
                foreach (string filter in filters)
                {
                    wiql += " and " + filter;
                }
            }

            wiql += " Order by ID";

            try
            {
                result = queryWorkItems(wiql, result);
            }
            catch (Exception ex)
            {
                result = "Error retrieving work item list";
                lastError = result + " : " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Runs the WIQL and appends a record for each work item found to result. A failed query
        /// throws to the caller.
        /// </summary>
        private string queryWorkItems(string wiql, string result)
        {
            // Extract the ids of all the work items
            Type type = teamFoundationWorkItemTrackingAssembly.GetType("Microsoft.TeamFoundation.WorkItemTracking.Client.WorkItemStore");
            // Fields are read by CoreField enum value, so the enum type is needed alongside the
            // store type.
            Type coreFieldType = teamFoundationWorkItemTrackingAssembly.GetType("Microsoft.TeamFoundation.WorkItemTracking.Client.CoreField");

            // Selects the Query overload that takes a single string. Exceptions from the invoked
            // method arrive wrapped in TargetInvocationException.
            MethodInfo method = type.GetMethod("Query", new[] { typeof(string) });
            object[] arguments = new object[] { wiql };
            IEnumerable queryResults = (IEnumerable)method.Invoke(workItemStore, arguments);

            // The six enum values are parsed by name once and reused for every work item.
            dynamic workItemIDType = Enum.Parse(coreFieldType, "Id");
            dynamic titleIDType = Enum.Parse(coreFieldType, "Title");
            dynamic teamProjectIDType = Enum.Parse(coreFieldType, "TeamProject");
            dynamic typeIDType = Enum.Parse(coreFieldType, "WorkItemType");
            dynamic stateIDType = Enum.Parse(coreFieldType, "State");
            dynamic assignedToIDType = Enum.Parse(coreFieldType, "AssignedTo");

            // Each work item becomes one double-quoted record with six tab-separated fields:
            // id, title, project, type, state and assigned-to. Records are joined by commas.
            // For example, two items give "\"1\tFix\tProj\tBug\tActive\tAnn\",\"2\t...\"". No
            // results give an empty string. A quote in a title is doubled, as in CSV, and a tab
            // in it becomes a space, so that the title stays one field of its record.
            foreach (dynamic workItem in queryResults)
            {
                // Because result may already hold records from an earlier project, the separator
                // is also written between batches.
                if (result.Length > 0)
                    result += ",";

                dynamic fId = workItem.Fields[workItemIDType];
                dynamic fTitle = workItem.Fields[titleIDType];
                dynamic fTeamProject = workItem.Fields[teamProjectIDType];
                dynamic fType = workItem.Fields[typeIDType];
                dynamic fState = workItem.Fields[stateIDType];
                dynamic fAssignedTo = workItem.Fields[assignedToIDType];

                result += "\"" + fId.Value + "\t" + fTitle.Value.Replace("\"", "\"\"").Replace("\t", " ") + "\t" + fTeamProject.Value + "\t" + fType.Value + "\t" + fState.Value + "\t" + fAssignedTo.Value + "\"";
            }                

            return result;
        }

        public string GetWorkItems(string TeamProject, bool AllUsers)
        {
            string  wiql = "";
            string  result = "";

            if (TeamProject.Length > 0 && TeamProject != "*")
            {
                // A quote in the project name is doubled so that the name stays one WIQL string
                // literal.
                wiql = "(System.TeamProject='" + TeamProject.Replace("'", "''") + "')";
            }

            if (!AllUsers)
            {
                if (wiql.Length > 0)
                {
                    wiql += " and ";
                }
                wiql += "(System.AssignedTo=@me)";
            }
                         
            result = GetWorkItems(wiql);

            return result;
        }
        
        public string LastError()
        {
            return lastError;
        }

        /// <summary>
        /// Holds the URI passed to the last successful InitializeURI, and "" before one succeeds.
        /// </summary>
        public string ConnectionURI()
        {
            return connectionURI;
        }

        /// <summary>
        /// The steps run in dependency order: install lookup, assembly loads, Uri, project
        /// collection, work item store, version control server. Each step needs the ones before it.
        /// Returns 1 on success and -1 on failure. An invalid URI makes the Uri constructor throw,
        /// which is caught here. Assemblies loaded on an earlier call stay cached.
        /// </summary>
        public int InitializeURI(string URI)
        {
            lastError = "";

            bool success = false;
            try
            {

                ValidateInstall();
                // Both fields must be set, because loadAssembly formats the strong names with the
                // version.
                success = (teamFoundationInstallPath != null) && (teamFoundationVersion != null);
                if (success)    success = loadTFSAssemblies();
                if (success)
                {                    
                    tfsConnectionURI = new Uri(URI);
                    tfs = InstanceOfTfsTeamProjectCollection();
                    workItemStore = InstanceOfWorkItemStore();                    
                    versionControlServer = InstanceOfVersionControlServer();                    

                    success = (tfsConnectionURI != null) && (tfs != null) && (workItemStore != null) && (versionControlServer != null);
                }
            }
            catch (Exception ex)
            {
                success = false;
                lastError = ex.Message;
            }

            if (success)
            {
                connectionURI = URI;
                
                urlInitialized = true;

                return 1; // Connection initialized for future calls
            }

            // The reason is kept after the fixed prefix. For example, a failed assembly load reads
            // "...TFSWorkItemLin.dll : Failed to load TFS Assemblies : ... : ".
            if (lastError.Length > 0)
                lastError += " : ";

            lastError = "Failed to intiatialize Team Foundation Server URL in TFSWorkItemLin.dll : " + lastError;
            return -1; // failed to initialize correctly
        }

        public int NewWorkItem()
        {
            return -1;
        }

        /// <summary>
        /// Returns 1 when the changeset link is removed and saved, and -1 otherwise, with the reason
        /// in lastError. Any exception is caught and turned into -1.
        /// </summary>
        public int UnLinkWorkItemFromChangeset(int WorkItemID, int ChangeSetID)
        {
            try
            {
                dynamic store = workItemStore;
                dynamic workItem = store.GetWorkItem(WorkItemID);

                if (workItem != null)
                {
                    dynamic versionControl = versionControlServer;
                    // Only the changeset's ArtifactUri is used here, through changesetLink, to
                    // rebuild the link to compare.
                    dynamic changeSet = versionControl.GetChangeset(ChangeSetID);

                    if (changeSet != null)
                    {
                        dynamic workItemLink = changesetLink(store, changeSet);

                        if (workItem.Links.Contains(workItemLink))
                        {
                            workItem.Links.Remove(workItemLink);
                            // Unlike linking, removal writes no History entry before saving.
                            workItem.Save();
                            return 1; // Work item link to changeset was removed
                        }

                        lastError = "Failed to remove work item link for changeset";
                        return -1;
                    }

                    lastError = "ChangeSet " + ChangeSetID + " does not exist.";
                    return -1;
                }

                lastError = "WorkItem " + WorkItemID + " does not exist.";
                return -1;
            }
            catch (Exception ex)
            {
                lastError = String.Format("Error unlinking Work Item Id: {0} from Changeset Id: {1} in TFSWorkitemLink.dll : {2}", WorkItemID, ChangeSetID, ex.Message);
                return -1;
            }
        }
    }
}
