using System;
using TFSWorkItemLink;

namespace Example
{
    /// <summary>
    /// A caller's part: what a COM client does after regasm, with new in place of creating the COM
    /// object. Usage: Example.exe URI [WorkItemID ChangeSetID]
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            TFSWorkItemLink32 tfsWorkItemLink = new TFSWorkItemLink32();

            if (tfsWorkItemLink.InitializeURI(args[0]) == -1)
            {
                Console.WriteLine(tfsWorkItemLink.LastError());
                return;
            }

            Console.WriteLine(String.Join("\t", tfsWorkItemLink.WorkItemFields()));
            // Records are double-quoted and joined by commas; a quote in a title is doubled.
            foreach (string record in tfsWorkItemLink.GetWorkItems("*", true).Split(new[] { "\",\"" }, StringSplitOptions.None))
                Console.WriteLine(record.Trim('"').Replace("\"\"", "\""));

            if (args.Length > 2)
            {
                Int32 res = tfsWorkItemLink.LinkWorkItemToChangeset(Int32.Parse(args[1]), Int32.Parse(args[2]), false, "");
                Console.WriteLine(res);
                if (res == -1)
                    Console.WriteLine(tfsWorkItemLink.LastError());
            }
        }
    }
}
