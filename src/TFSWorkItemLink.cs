/*
 * Exposes work item operations to COM clients through a COM-visible interface and a class that
 * implements it. The class owns one TFSWorkItem, created when the object is built, and each
 * interface method forwards its arguments to the matching TFSWorkItem method and returns that
 * result unchanged. Any state kept between calls, such as the connection set up by InitializeURI,
 * lives in that one shared instance.
 */
using System;
using System.Runtime.InteropServices;

using System.Runtime.Remoting.Messaging;

#region "ComVisible Interface"
// See http://msdn.microsoft.com/en-us/library/aa645736(v=vs.71).aspx

[Guid("43902877-A173-4BE5-A5B7-08469DDB32A9")]
[ComVisible(true)]
public interface ITFSWorkItemLink32 // name needs to match the regasm /tlb:*.tlb export name
{
    bool URLInitialized();
    Int32 InitializeURI(string URI);
    Int32 LinkWorkItemToChangeset(Int32 WorkItemID, Int32 ChangeSetID, bool Resolve, string Comment);
    Int32 NewWorkItem();
    Int32 UnLinkWorkItemFromChangeset(Int32 WorkItemID, Int32 ChangeSetID);
    string ConnectionURI();
    string GetWorkItems(string TeamProject, bool AllUsers);
    string GetWorkItems(string QueryText);
    string GetWorkItems(string TeamProject, string Folder, string QueryName);
    string LastError();
    string[] WorkItemFields();
    
}
#endregion

namespace TFSWorkItemLink // name needs to match the output .DLL filename
{
    // See http://msdn.microsoft.com/en-us/library/aa645736(v=vs.71).aspx
    [Guid("01554AB9-8BE1-404C-AED2-322013CEDEB0")]
    [ComVisible(true)]
    public class TFSWorkItemLink32 : MarshalByRefObject, ITFSWorkItemLink32 // name needs to match the regasm /tlb:*.tlb export name
    {
        /// <summary>
        /// Every method delegates to this one instance for the object's whole lifetime, so calls
        /// made through the same COM object share its state.
        /// </summary>
        private TFSWorkItem tfsWorkItem;

        /// <summary>
        /// Readonly only stops the field from being reassigned. Because WorkItemFields returns this
        /// same array, a caller could still change its elements.
        /// </summary>
        public readonly string[] workItemFields = { "ID", "Title", "TeamProject", "WorkItemType", "State", "AssignedTo" };

        public TFSWorkItemLink32() // name needs to match the regasm /tlb:*.tlb export name
        {
            // Built in the constructor so the field is set before any interface method can use it.
            tfsWorkItem = new TFSWorkItem();
        }

        public string[] WorkItemFields()
        {
            // Returns the field itself rather than a copy.
            return workItemFields;
        }

        public bool URLInitialized()
        {
            bool res = tfsWorkItem.URLInitialized();
            return res;
        }


        public Int32 LinkWorkItemToChangeset(Int32 WorkItemID, Int32 ChangeSetID, bool Resolve, string Comment)
        {
            Int32 res = tfsWorkItem.LinkWorkItemToChangeset(WorkItemID, ChangeSetID, Resolve, Comment);
            return res;
        }

        public string GetWorkItems(string TeamProject, bool AllUsers)
        {
            string res = tfsWorkItem.GetWorkItems(TeamProject, AllUsers);
            return res;
        }

        public string GetWorkItems(string TeamProject, string Folder, string QueryName)
        {
            string res = tfsWorkItem.GetWorkItems(TeamProject, Folder, QueryName);
            return res;
        }

        /// <summary>
        /// Implements the interface's GetWorkItems(string QueryText) overload. The parameter is
        /// named Filter here, but it is passed on in the same way.
        /// </summary>
        public string GetWorkItems(string Filter)
        {
            string res = tfsWorkItem.GetWorkItems(Filter);
            return res;
        }

        public string LastError()
        {
            string res = tfsWorkItem.LastError();
            return res;
        }

        public string ConnectionURI()
        {
            string res = tfsWorkItem.ConnectionURI();
            return res;
        }

        /// <summary>
        /// The Int32 from TFSWorkItem is returned as is. Its meaning is decided by TFSWorkItem, not
        /// here.
        /// </summary>
        public Int32 InitializeURI(string URI)
        {
            Int32 res = tfsWorkItem.InitializeURI(URI);
            return res;
        }

        public Int32 NewWorkItem()
        {
            Int32 res = tfsWorkItem.NewWorkItem();
            return res;
        }

        public Int32 UnLinkWorkItemFromChangeset(Int32 WorkItemID, Int32 ChangeSetID)
        {
            Int32 res = tfsWorkItem.UnLinkWorkItemFromChangeset(WorkItemID, ChangeSetID);
            return res;
        }
    }
}
