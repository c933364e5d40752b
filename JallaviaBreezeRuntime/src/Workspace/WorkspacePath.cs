/*
 * Derives a workspace's folder and file layout from one root path and creates the root, runtime
 * and temp folders when constructed. Reference folders are created only when first requested.
 * Callers can check that the properties file exists before use.
 */
using NLog;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util.Measure;
using ReferenceState = Jallavia.Breeze.Api.Util.Measure.SpectralReferenceQuality.ReferenceState;
using ReferenceType = Jallavia.Breeze.Api.Util.Measure.SpectralReference.ReferenceType;

namespace Jallavia.Breeze.Runtime.Workspace
{
    public class WorkspacePath
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public WorkspacePath(string path)
        {
            WsPath = path;
            PropertiesFilePath = System.IO.Path.Combine(WsPath, "BreezeProperties.xml");
            RuntimePath = System.IO.Path.Combine(WsPath, "Data","Runtime");
            ReferencesPath = System.IO.Path.Combine(RuntimePath, "References");
            TempPath = System.IO.Path.Combine(path, "Data","Temp");
            RecycledPath = System.IO.Path.Combine(path, "Data", "Recycled");
            // CreateDirectory does not fail when a folder already exists, so building this object
            // twice on one root works; References and Recycled are not created here.
            System.IO.Directory.CreateDirectory(WsPath);
            System.IO.Directory.CreateDirectory(RuntimePath);
            System.IO.Directory.CreateDirectory(TempPath);
        }

        public string WsPath { get; }
        public string RuntimePath { get; }
        public string ReferencesPath { get; }
        public string PropertiesFilePath { get; }
        
        public string TempPath { get; }

        public string RecycledPath { get; }

        public string GetReferenceFolderPath(ReferenceType referenceType, ReferenceState referenceState)
        {
            // Every state other than Ok maps to one shared Error folder, whatever the type; an Ok
            // reference goes to a folder named after its type.
            var path = System.IO.Path.Combine(
                ReferencesPath,
                referenceState == ReferenceState.Ok ? referenceType.ToString() : "Error");
            System.IO.Directory.CreateDirectory(path);
            return path;
        }

        public virtual void PrintWorkspacePath()
        {
            Logger.Info($"Using custom workspace path: (\"{WsPath}\")");
        }

        public void VerifyWorkspacePath()
        {
            // Only the file's existence is checked, not its contents.
            if (!System.IO.File.Exists(System.IO.Path.Combine(WsPath, "BreezeProperties.xml")))
            {
                throw new CodedException($"Invalid workspace, {WsPath}/BreezeProperties.xml not found");
            }
        }
    }
}
