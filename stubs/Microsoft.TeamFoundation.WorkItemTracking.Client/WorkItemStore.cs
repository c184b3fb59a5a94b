// Stand-in for the Team Explorer install's Microsoft.TeamFoundation.WorkItemTracking.Client: only what
// TFSWorkItemLink calls. The store is the collection file: its <project>, <workItem> elements and their links.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    public enum CoreField { Id, Title, TeamProject, WorkItemType, State, AssignedTo }

    public class WorkItemStore
    {
        /// <summary>
        /// One condition: a field by its reference name, '=' and a quoted literal or @me.
        /// </summary>
        private const string Condition = @"\(?\s*\[?(\w+\.)*(?<field>\w+)\]?\s*=\s*(?<value>'(?:[^']|'')*'|@me)\s*\)?";

        private static readonly Regex Where = new Regex(@"\swhere\s+(?<conditions>.*?)(\s+order\s+by\s.*)?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Conditions = new Regex(@"^" + Condition + @"(\s+and\s+" + Condition + @")*$", RegexOptions.IgnoreCase);

        internal readonly string Path;

        /// <summary>
        /// A collection file that isn't there fails here, as an unreachable server would.
        /// </summary>
        public WorkItemStore(string uri)
        {
            Path = new Uri(uri).LocalPath;
            Load();
        }

        public Dictionary<string, RegisteredLinkType> RegisteredLinkTypes { get; } = new Dictionary<string, RegisteredLinkType>
        {
            { ArtifactLinkIds.Changeset, new RegisteredLinkType(ArtifactLinkIds.Changeset) }
        };

        public NamedCollection<Project> Projects
        {
            get { return new NamedCollection<Project>(Load().Elements("project"), p => new Project(p)); }
        }

        public WorkItem GetWorkItem(int id)
        {
            return WorkItems().FirstOrDefault(w => (string)w.Fields[CoreField.Id].Value == id.ToString());
        }

        /// <summary>
        /// Evaluates the where clause: conditions joined by "and", each "field = value". The field is
        /// named by the part after its last dot, in any case; @me is the account the program runs as.
        /// </summary>
        public List<WorkItem> Query(string wiql)
        {
            Match conditions = Conditions.Match(Where.Match(wiql).Groups["conditions"].Value.Trim());
            if (!conditions.Success)
                throw new ArgumentException("Cannot read the WIQL where clause: " + wiql);

            IEnumerable<WorkItem> workItems = WorkItems();
            for (int i = 0; i < conditions.Groups["field"].Captures.Count; i++)
            {
                CoreField field = (CoreField)Enum.Parse(typeof(CoreField), conditions.Groups["field"].Captures[i].Value, true);
                string value = conditions.Groups["value"].Captures[i].Value;
                value = value.StartsWith("@") ? Environment.UserName : value.Substring(1, value.Length - 2).Replace("''", "'");

                workItems = workItems.Where(w => String.Equals(w.Fields[field].Value as string, value, StringComparison.OrdinalIgnoreCase));
            }

            return workItems.ToList();
        }

        private XElement Load()
        {
            return XDocument.Load(Path).Root;
        }

        private IEnumerable<WorkItem> WorkItems()
        {
            return Load().Elements("workItem").OrderBy(e => (int)e.Attribute("Id")).Select(e => new WorkItem(this, e));
        }
    }

    public class WorkItem
    {
        private readonly WorkItemStore store;
        private readonly XElement element;

        public WorkItem(WorkItemStore store, XElement element)
        {
            this.store = store;
            this.element = element;

            Fields = Enum.GetValues(typeof(CoreField)).Cast<CoreField>().ToDictionary(f => f, f => new Field((string)element.Attribute(f.ToString())));
            Links = element.Elements("link").Select(l => new ExternalLink(store.RegisteredLinkTypes[(string)l.Attribute("type")], (string)l.Attribute("uri"))).ToList();
        }

        public Dictionary<CoreField, Field> Fields { get; }
        public List<ExternalLink> Links { get; }
        public string History { get; set; }

        /// <summary>
        /// Writes the links and the history note back into the collection file.
        /// </summary>
        public void Save()
        {
            element.Elements("link").Remove();
            element.Add(Links.Select(l => new XElement("link", new XAttribute("type", l.ArtifactLinkType.Name), new XAttribute("uri", l.LinkedArtifactUri))));
            if (History != null)
                element.Add(new XElement("history", History));

            element.Document.Save(store.Path);
        }
    }

    public class Field
    {
        public Field(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    public class RegisteredLinkType
    {
        public RegisteredLinkType(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// Two external links are the same when their link type and their URI match.
    /// </summary>
    public class ExternalLink
    {
        public ExternalLink(RegisteredLinkType artifactLinkType, string linkedArtifactUri)
        {
            ArtifactLinkType = artifactLinkType;
            LinkedArtifactUri = linkedArtifactUri;
        }

        public RegisteredLinkType ArtifactLinkType { get; }
        public string LinkedArtifactUri { get; }

        public override bool Equals(object obj)
        {
            ExternalLink link = obj as ExternalLink;
            return link != null && link.ArtifactLinkType.Name == ArtifactLinkType.Name && link.LinkedArtifactUri == LinkedArtifactUri;
        }

        public override int GetHashCode()
        {
            return LinkedArtifactUri.GetHashCode();
        }
    }

    /// <summary>
    /// A project's stored queries: QueryHierarchy[folder][query].
    /// </summary>
    public class Project
    {
        public Project(XElement project)
        {
            QueryHierarchy = new NamedCollection<NamedCollection<QueryDefinition>>(project.Elements("folder"),
                f => new NamedCollection<QueryDefinition>(f.Elements("query"), q => new QueryDefinition(q.Value)));
        }

        public NamedCollection<NamedCollection<QueryDefinition>> QueryHierarchy { get; }
    }

    public class QueryDefinition
    {
        public QueryDefinition(string queryText)
        {
            QueryText = queryText;
        }

        public string QueryText { get; }
    }

    /// <summary>
    /// Elements by their name attribute; a name that isn't there throws, naming it.
    /// </summary>
    public class NamedCollection<T> : Dictionary<string, T>
    {
        public NamedCollection(IEnumerable<XElement> elements, Func<XElement, T> create)
        {
            foreach (XElement element in elements)
                Add((string)element.Attribute("name"), create(element));
        }

        public new T this[string name]
        {
            get
            {
                T item;
                if (!TryGetValue(name, out item))
                    throw new KeyNotFoundException("'" + name + "' does not exist.");

                return item;
            }
        }
    }
}
