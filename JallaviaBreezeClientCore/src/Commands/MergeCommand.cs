using System.Collections.Generic;

namespace Jallavia.Breeze.Client.Core.Commands
{
    /// <summary>
    /// The Merge request line: the measurement folders are replayed through the workflow in
    /// XmlFile and merged by the multi-camera mode Type into OutputFile.
    /// </summary>
    public class MergeCommand
    {
        public string XmlFile { get; set; } = "";
        public List<string> Folders { get; set; } = [];
        public string Type { get; set; } = "";
        public string OutputFile { get; set; } = "";
    }
}
