using System.Collections.Generic;

namespace Jallavia.Breeze.Client.Core.Commands
{
    /// <summary>
    /// The ApplyChanges request line. The measurements come from Files (into OutputFolder), else
    /// FoldersList, else Folders separated by ';'. What is updated defaults to everything.
    /// </summary>
    public class ApplyChangesCommand
    {
        public string XmlFile { get; set; } = "";
        public List<string>? Files { get; set; }
        public string? OutputFolder { get; set; }
        public bool External { get; set; }
        public List<string>? FoldersList { get; set; }
        public string Folders { get; set; } = "";
        public bool UpdateMeasurementXmls { get; set; } = true;
        public bool UpdatePredictionFiles { get; set; } = true;
        public bool UpdateThumbnails { get; set; } = true;
        public bool UpdateRootSpectrum { get; set; } = true;
        public bool Reuse { get; set; }
    }
}
