using System.Collections.Generic;
using System.Xml;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Util
{
    /// <summary>
    /// Represents the configuration settings for the BreezeAPI runtime
    /// </summary>
    public class RuntimeSettings
    {
        public int CommandPort { get; set; } = 2000;

        public int EventPort { get; set; } = 2500;

        public int StreamPort { get; set; } = 3000;

        /// <summary>
        /// Stays -1 unless the file sets predictorThreads.
        /// </summary>
        public int PredictorThreads = -1;

        /// <summary>
        /// Constructs a default settings object with standard values
        /// </summary>
        public RuntimeSettings()
        {

        }

        /// <summary>
        /// Constructs a settings object based on the input file path
        /// </summary>
        /// <param name="propertiesFilePath">Valid file path to XML configuration file</param>
        public RuntimeSettings(string propertiesFilePath)
        {
            XmlNode elementRoot = XmlParserHelper.ParseXmlRootFromFile(
                propertiesFilePath,
                new string[] { "root" });
            IList<XmlNode> serverNode = XmlParserHelper.GetNodeList(elementRoot, "server", null);
            // Only the first server element is read. Without one, every setting keeps its default.
            if (serverNode.Count > 0)
            {
                // Check what to modify
                foreach (XmlNode element in serverNode[0].ChildNodes)
                {
                    // Unrecognised child names are skipped, and if a name repeats, the last value
                    // read wins.
                    switch (element.Name)
                    {
                        case "commandPort":
                            CommandPort = RtDataFormat.ToNumberInt(element.InnerText);
                            break;
                        case "eventPort":
                            EventPort = RtDataFormat.ToNumberInt(element.InnerText);
                            break;
                        case "streamPort":
                            StreamPort = RtDataFormat.ToNumberInt(element.InnerText);
                            break;
                        case "useHardwareAcceleration":
                            // bool.Parse accepts only "true" or "false" in any case, with
                            // surrounding whitespace allowed. Any other text throws, so the whole
                            // constructor fails.
                            UseHardwareAcceleration = bool.Parse(element.InnerText);
                            break;
                        case "saveOnnxInputImages":
                            SaveOnnxInputImages = bool.Parse(element.InnerText);
                            break;
                        case "predictorThreads":
                            PredictorThreads = RtDataFormat.ToNumberInt(element.InnerText);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// If hardware acceleration is used for predictions/search, this is true.
        /// If not, this is false (default).
        /// </summary>
        public bool UseHardwareAcceleration { get; }

        public bool SaveOnnxInputImages { get; }
    }
}
