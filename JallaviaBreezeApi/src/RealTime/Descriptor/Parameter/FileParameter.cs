/*
 * Path parameter whose text is the file name, where empty text means no file. When the workflow
 * has an XML file, "$" placeholders named after FileConstant values are replaced by folders under
 * the workflow's workspace path.
 */
using Jallavia.Breeze.Api.Entry.Workflows;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter
{
    public class FileParameter : TextParameter
    {
        public FileParameter(string name = "file", string text = "") : base(
            name, text)
        {
        }
        public string? GetFile()
        {
            var absolutePath = ValueStr;
            // Empty text returns null rather than an empty string.
            if (absolutePath.Length > 0)
            {
                return (absolutePath);
            }
            return (null);
        }

        public string? GetFileUsingConstants(RtWorkflow workflow)
        {
            var file = GetFile();
            // Without a workflow XML file no placeholders are replaced, and the raw path is
            // returned.
            if (workflow.XmlFile == null) return (file);
            var workspacePath = workflow.WorkspacePath.WsPath;
            if (file == null || file.Length <= 0) return (file);
            foreach (FileConstant value in Enum.GetValues(typeof(FileConstant)))
            {
                // The placeholder is '$' plus the lower-cased enum name, so FileConstant.Record
                // gives "$record", and string.Replace swaps every occurrence of it.
                var constant = "$" + value.ToString().ToLower();
                if (file.Contains(constant))
                {
                    // For example, with workspace "W", the text "$play/x.raw" becomes
                    // Path.Combine("W", "Play") followed by "/x.raw".
                    file = file.Replace(constant, Path.Combine(workspacePath, GetPath(workflow, value)));
                }
            }
            return (file);
        }

        private static string GetPath(RtWorkflow workflow, FileConstant constant)
        {
            // The Workflow constant resolves to a folder named after the workflow inside Record.
            if (constant.Equals(FileConstant.Workflow) && workflow != null)
            {
                return Path.Combine("Record", workflow.Name);
            }
            string value;
            switch (constant)
            {
                // Workspace and any unlisted constant map to an empty subpath, so Path.Combine
                // yields the workspace path itself.
                default:
                    value = "";
                    break;
                case FileConstant.Workspace:
                    value = "";
                    break;
                case FileConstant.Play:
                    value = "Play";
                    break;
                case FileConstant.Record:
                    value = "Record";
                    break;
            }
            return (value);
        }
    }
}
