/*
 * Writes captured pixel lines into numbered measurement folders under a root folder named with a
 * timestamp. It runs in one of two modes. In object mode, streamed lines are dropped, and OnObject
 * saves the bounding-box lines of each sample, with an optional prediction raw file and thumbnail.
 * Otherwise, AddLocal saves a batch once it holds _maxFrameCount frames. Every save takes the
 * current folder name and moves to the next name before writing. A successful write also places
 * the camera's latest dark and white references beside the measurement.
 */
using Jallavia.Breeze.Api.Entry;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Runtime.Workflows;
using Jallavia.Hardware.Device.Devices;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.PhotonFocus;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Breeze.Api.Util.Raw.ImageWriter;
using System.Linq;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Runtime.Util.Capture
{
    /// <summary>
    /// Measurement saver.
    /// 
    /// Functions:
    /// - Save full size objects
    /// - Save all measurement data
    /// - Save thumbnails
    /// - Save measurement data spectral references (white/dark)
    /// 
    /// </summary>
    public class CaptureOnPredict : CapturePixelLine
    {
        private readonly ReferenceHandler _referenceHandler;
        private readonly int _maxFrameCount;
        private readonly bool _saveObject;
        private readonly bool _savePredictionRaw;
        private readonly string _name;
        private string _currentFolder;
        /// <summary>
        /// Starts at 1, and the constructor takes the first name at once, so the first save goes to
        /// "&lt;name&gt;_1", the next to "&lt;name&gt;_2", and so on.
        /// </summary>
        private int _folderIndex = 1;

        /// <summary>
        /// The root folder is runtimePath/Measurements/&lt;local time as yyyyMMdd_HHmmss&gt;, fixed
        /// once at construction, so all folders from one instance share it.
        /// </summary>
        public CaptureOnPredict(WorkflowHandler workflowHandler, ReferenceHandler referenceHandler, string name, int maxFrameCount, string runtimePath,
            ICamera camera, InitializedMotors motors, float fieldOfView, bool saveObject, bool savePredictionRaw, bool saveThumbnail) :

            base(Path.Combine(runtimePath, "Measurements", DateTimeOffset.Now.ToString("yyyyMMdd_HHmmss")), camera,
                motors, fieldOfView, workflowHandler, maxFrameCount, saveThumbnail) 
        {
            _referenceHandler = referenceHandler;
            _maxFrameCount = maxFrameCount;
            _name = name;
            // This runs after the base constructor, so RootFolder is already set up when the first
            // folder name is built.
            _currentFolder = CreateMeasurementDirectory();
            _saveObject = saveObject;
            _savePredictionRaw = savePredictionRaw;
        }

        public override void Add(PixelLineWithTimestamp frame, bool forceAdd = false)
        {
            // In object mode, streamed lines are ignored unless forced, because OnObject gathers
            // frames from the frame stack instead.
            if (_saveObject && !forceAdd)
                return;
            base.Add(frame, forceAdd);
        }
        protected override void AddLocal(List<RawFrame> frames)
        {
            // A short batch returns without saving or clearing, so the list keeps its frames until
            // it reaches the limit.
            if (frames.Count < _maxFrameCount) 
                return;

            var folder = _currentFolder;
            // The next folder name is taken before the write, so the following batch cannot land
            // in the folder being written.
            _currentFolder = CreateMeasurementDirectory();

            // Passes clearFrames as false and waits here, because the frames are still needed for
            // the thumbnail and are reused only once, below.
            var task = SaveMeasurement(frames, folder, false);
            task.Wait();
            var measurement = task.Result;

            // A null measurement means the write failed, so no thumbnail is made. The writer gets
            // no crop rectangle.
            if (measurement != null && GenerateThumbnail)
            {
                var imageWriter = GetNewMeasurementImageWriter(null);
                imageWriter.Add(frames.AsReadOnly());
                imageWriter.NormalizeAndWriteToDisk(measurement);
            }

            // Frames go back for reuse only after both the write and the thumbnail have read them.
            // The list is then emptied for the next batch.
            frames.ForEach(f => f.Reuse());
            frames.Clear();
        }
        
        public override bool SaveObject => _saveObject;

        public override void OnObject(Sample sample, RtFrameStackList frameStackList)
        {
            if (!_saveObject)
                return;

            var folder = _currentFolder;
            _currentFolder = CreateMeasurementDirectory();

            var rect = sample.SpatialObject.BoundingBox;

            var frames = new List<RawFrame>(rect.Height);

            // The prediction raw file is written only when asked for and the frame stack has lines
            // and model frames. It goes into the same folder as the measurement.
            if (_savePredictionRaw && frameStackList?.Count > 0 && frameStackList.HasModelFrames)
            {
                var description = RawFileWriter.CreateDefaultDescription(Camera, ProjectId);
                var file = new RawFile(Path.Combine(folder, "measurement_prediction.raw"));
                PredictionRawAndHeaderFileWriter.WriteRawFileAndHeader(file, frameStackList, description, false);
            }

            MeasurementImageWriter imageWriter = null;
            if (GenerateThumbnail)
                imageWriter = GetNewMeasurementImageWriter(rect.SkRect);

            for (var y = 0; y < rect.Height; y++)
            {
                var line = rect.Y + y;

                if (line >= frameStackList.Count)
                {
                    break;
                }

                var camFrame = frameStackList[line].CameraFrame;
                // Lines with no camera frame are skipped, so the saved count can be lower than
                // rect.Height.
                if (camFrame != null)
                {
                    // The camera frame is copied so the saved list owns its data apart from the
                    // stack. The thumbnail, however, reads the stack's reference-or-raw frame.
                    var copy = camFrame.Copy();
                    imageWriter?.Add(frameStackList[line].ReferenceOrRawFrame);
                    frames.Add(copy);
                }
            }

            // The returned task is not awaited here. With clearFrames set to true, the copied
            // frames are reused inside SaveMeasurement once the write has finished.
            SaveMeasurement(frames, folder, true, imageWriter, sample);
        }

        private async Task<Measurement> SaveMeasurement(List<RawFrame> frames, string folder, bool clearFrames, MeasurementImageWriter imageWriter = null, Sample sample = null)
        {
            // OnError is handed to ExceptionHandlingTask.Run together with the write.
            var measurement = await ExceptionHandlingTask.Run(OnError,
                () => WriteFramesAndHeaderAndXmlToDisk(folder, frames, imageWriter));
            
            // If the write failed the measurement is null and the sample is not set.
            if (sample != null && measurement != null)
            {
                // The sample is attached and the measurement saved again, so the stored
                // measurement records which object it came from.
                measurement.RootSample = sample;
                measurement.Save();
            }

            // Only OnObject asks for reuse here. AddLocal reuses its own frames after the
            // thumbnail.
            if (clearFrames)
                frames.ForEach(f => f.Reuse());
            return measurement;
        }

        protected override string CurrentFolder => _currentFolder;

        /// <summary>
        /// Base on base class, but also save the latest references into the folder.
        /// </summary>
        /// <returns></returns>
        protected override Measurement WriteFramesAndHeaderAndXmlToDisk(string folder, List<RawFrame> frames, MeasurementImageWriter imageWriter = null)
        {
            var measurement = base.WriteFramesAndHeaderAndXmlToDisk(folder, frames, imageWriter);
            
            if (measurement != null)
            {
                SaveLatestReferenceFilesAsHdrAndRaw(folder);
            }
            return measurement;
        }

        private string CreateMeasurementDirectory()
        {
            // A null name falls back to "Measurements". For example, name "Apple" with index 3
            // gives RootFolder/Apple_3. Only the path is built; no directory is created.
            var folder = Path.Combine(RootFolder, (_name ?? "Measurements") + "_" + _folderIndex);
            _folderIndex++;
            return folder;
        }

        private void SaveLatestReferenceFilesAsHdrAndRaw(string folder)
        {
            // Both references are looked up by this camera's id. A missing one comes back as null
            // and is skipped below.
            var darkReference = _referenceHandler.GetDarkReference(Camera.CameraId);
            var whiteReference = _referenceHandler.GetWhiteReference(Camera.CameraId);

            WriteReferenceToDiskAsMeasurement(darkReference, folder);
            WriteReferenceToDiskAsMeasurement(whiteReference, folder);
        }

        private void WriteReferenceToDiskAsMeasurement(SpectralReference reference, string folder)
        {
            if (reference == null) return;

            // The target name is the lower-cased reference type followed by "ref_measurement.raw".
            // File.Copy without overwrite throws if that file already exists in the folder.
            if (File.Exists(reference.File))
            {
                File.Copy(reference.File, Path.Combine(folder, reference.Type().ToString().ToLower() + "ref_measurement.raw"));
            }
            else
            {
                // With no file on disk, the frames are written from memory. The reference's own
                // description is used when it has a file path; otherwise the capture's
                // RawDescription is used.
                var description = reference.File != null ? reference.Description : RawDescription;

                reference.RawFile = RawFileWriter.WriteFramesAndHeader(folder, reference.Type().ToString().ToLower() + "ref_measurement",
                    reference.ReadFrames(), bandNames: BandNames, rgbBands: RgbBands, description: description, referenceTarget: reference.ReferenceTarget);
                // This returns early, so the header copy below applies only to references copied
                // from disk.
                return;
            }

            //Copy header file if it exists otherwise read the header
            if (File.Exists(reference.HeaderFile))
            {
                File.Copy(reference.HeaderFile, Path.Combine(folder, reference.Type().ToString().ToLower() + "ref_measurement.hdr"));
            }
            else
            {
                // With no header file to copy, the header is read through RawFile. If the header
                // file is still missing afterwards, a FileNotFoundException is thrown.
                reference.RawFile.ReadHeader();

                if (!File.Exists(reference.HeaderFile))
                    throw new FileNotFoundException($"File {reference.File} does not exist");
            }
        }
    }
}
