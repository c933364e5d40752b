/*
 * Remote command that builds a thumbnail from a raw measurement file. Execute reads a histogram
 * setting from an optional workflow XML, along with the raw file path, an optional bad-pixel list,
 * a dark-extraction flag and the RGB band choice. It hands all of these to
 * ThumbnailGenerator.Perform and returns that output as the result text, logging the elapsed time.
 */
using System;
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Performance;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Util;
using NLog;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands
{
    public class GenerateThumbnail : CommandDelayedResult
    {
        public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
        {
            var o = GetImageHistogram(arguments.GetValueOrNull("XmlFile"));
            var measurementFile = arguments.GetValueOrThrowException("RawFilePath");
            var badPixels = new List<RtPixel>();
            string badPixelsStr = arguments.GetValueOrNull("BadPixels");
            bool extractDarkIfNotExists = arguments.GetValueBool("ExtractDarkIfNotExists");
            // BadPixels is a flat semicolon list read two values per pixel; for example "3;7;10;2"
            // yields RtPixel(3,7) and RtPixel(10,2).
            if (badPixelsStr != null)
            {
                var parts = badPixelsStr.Split(";");
                for (int i = 0; i < parts.Length; i += 2)
                {
                    badPixels.Add(new RtPixel(RtDataFormat.ToNumberInt(parts[i]), RtDataFormat.ToNumberInt(parts[i + 1])));
                }
            }
            var rgbBands = RgbBands.FromString(arguments.GetValue("RGB"));
            var p = new PerformanceLogger();
            var output = ThumbnailGenerator.Perform(arguments.ProgressManager, measurementFile, badPixels, extractDarkIfNotExists, o, p, rgbBands);

            Logger.Info($"Done ({p.Stop()})");
            return new CommandResult(output);
        }

        /// <summary>
        /// Returns a default histogram when the XML file is not found, so a missing XmlFile still
        /// produces a thumbnail. Otherwise the workflow is loaded with the argument 100 and only
        /// its Histogram is kept.
        /// </summary>
        private static RtWorkflow.ImageHistogram GetImageHistogram(string xmlFile)
        {
            return !FileHelper.Exists(xmlFile) 
                ? new RtWorkflow.ImageHistogram() 
                : new RtWorkflow(xmlFile, 100).Histogram;
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
