/*
 * Replays recorded measurement files frame by frame as a simulated camera, optionally with dark
 * and white reference files. Construction checks the headers of every measurement, opens iterators
 * on the first one and copies its image format into the public fields. Callers choose a stream
 * through State, read the current frame with GetDataFromCurrentFrame and step with IncreaseIndex.
 * Running past the last raw frame loads the next measurement, wrapping to the first after the
 * last. Changing State swaps DataSize, ByteOrder and Interleave to that stream's format, and
 * CleanUp closes the open files and clears the measurement list.
 */
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using System;
using System.Collections.Generic;
using System.IO;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.Entry.Workflows;

namespace Jallavia.Breeze.Runtime.SimulatedCamera
{
    public class SimulatorCameraData
    {
        /// <summary>
        /// These public format fields describe whichever stream State currently selects; the State
        /// setter rewrites DataSize, ByteOrder and Interleave on every change.
        /// </summary>
        public DataSize DataSize;
        public ByteOrder ByteOrder;
        public float Temperature;
        public int ImageWidth;
        public int ImageHeight;
        public string Wavelengths;
        public float MaxSignalValue;
        public Interleave Interleave;
        public RgbBands RgbBands;
        public float IntegrationTime;
        /// <summary>
        /// Taken from the first measurement only and not replaced when later measurements are
        /// loaded.
        /// </summary>
        public ZalneTiaHeader ZalneTiaHeader { get; private set; }
        /// <summary>
        /// A private copy of white reference frame 0, so later reads into the shared raw buffer do
        /// not change it.
        /// </summary>
        public byte[] FirstWhiteFrame { get; internal set; }

        //Measurement
        private FrameCount _frameCount;
        /// <summary>
        /// When false, no reference iterators are ever opened, so switching State to Dark or White
        /// throws.
        /// </summary>
        private readonly bool _useReferences;
        /// <summary>
        /// Tracks the raw position and keeps a saved slot per state; dark and white stepping use
        /// their own indexes below.
        /// </summary>
        private readonly FrameIndex _frameIndex;
        private readonly FrameIndex _frameDarkIndex;
        private readonly FrameIndex _frameWhiteIndex;
        private string _rawFile;

        /// <summary>
        /// Public so that callers can hold it across several State reads and writes; the State
        /// getter and setter lock on it too.
        /// </summary>
        public readonly object StateLock = new object();
        private StateType _state;
        private Interleave _rawInterleave;
        private Interleave _darkInterleave;
        private Interleave _whiteInterleave;
        private DataSize _rawDataSize;
        private DataSize _darkDataSize;
        private DataSize _whiteDataSize;
        private ByteOrder _rawByteOrder;
        private ByteOrder _darkByteOrder;
        private ByteOrder _whiteByteOrder;
        /// <summary>
        /// One reusable buffer per stream, sized for a single frame; each read overwrites its
        /// contents.
        /// </summary>
        private DataBuffer _rawDataBuffer;
        private DataBuffer _darkDataBuffer;
        private DataBuffer _whiteDataBuffer;
        /// <summary>
        /// Frame counts of the current reference files, used as the limit when stepping in Dark or
        /// White state.
        /// </summary>
        private int _whiteReferenceFrameCount;
        private int _darkReferenceFrameCount;
        private FrameIterator _rawIterator;
        private FrameIterator _darkIterator;
        private FrameIterator _whiteIterator;
        private List<Measurement> measurements;
        /// <summary>
        /// Points one past the loaded measurement; for example, it is 1 right after construction
        /// because SetNextMeasurement increments it after loading entry 0.
        /// </summary>
        private int measurementsIndex;
        /// <summary>
        /// Uses a Data folder relative to the working directory when it holds measurement.raw.
        /// Otherwise it trims the base directory just after "breeze-runtime" and points into
        /// src/BreezeAPIUnitTests/Data; for example, …/breeze-runtime/bin/Debug/ becomes
        /// …/breeze-runtime/src/BreezeAPIUnitTests/Data.
        /// </summary>
        public static string DataFolder
        {
            get
            {
                if (File.Exists("Data/measurement.raw")) return "Data";

                var path = AppDomain.CurrentDomain.BaseDirectory;
                var projectName = "breeze-runtime";
                if (path.Contains(projectName))
                {
                    path = path.Substring(0, path.IndexOf(projectName, StringComparison.Ordinal) + projectName.Length);
                }

                return Path.Combine(path, "src", "BreezeAPIUnitTests", "Data");
            }
        }

        /// <summary>
        /// These paths are computed once, when the type is first used, so a later change of working
        /// directory does not move them.
        /// </summary>
        public static readonly string DefaultRawDataFilePath = Path.Combine(DataFolder, "measurement.raw");
        public static readonly string DefaultDarkReferenceFilePath = Path.Combine(DataFolder, "darkref_measurement.raw");
        public static readonly string DefaultWhiteReferenceFilePath = Path.Combine(DataFolder, "whiteref_measurement.raw");

        public SimulatorCameraData(List<Measurement> measurements, bool useReferences)
        {
            _useReferences = useReferences;

            IntegrationTime = 1500;
            Temperature = 20;
            State = StateType.Raw;

            _frameIndex = new FrameIndex();
            _frameDarkIndex = new FrameIndex();
            _frameWhiteIndex = new FrameIndex();

            // The three FrameIndex objects must exist before this call, because loading a
            // measurement and later stepping use them.
            SetMeasurements(measurements, useReferences);
        }

        /// <summary>Replays the measurement in the default data folder.</summary>
        public SimulatorCameraData(bool useReferences) : this([new Measurement(null) { Folder = DataFolder }], useReferences)
        {
        }

        private void SetMeasurements(List<Measurement> pMeasurements, bool useReferences)
        {
            // An empty or null list is rejected before anything is opened, so there is always an
            // entry 0 for Reset and for the format below.
            if (pMeasurements == null || pMeasurements.Count == 0) throw new Exception("No measurement(s) selected for simulator camera");
            measurements = pMeasurements;
            measurementsIndex = 0;

            foreach (var measurement in measurements)
            {
                // Reference headers are checked only when both references are present, while every
                // raw header is checked regardless.
                if (useReferences && measurement.HasBothReferences)
                {
                    if (measurement.WhiteReference != null)
                    {
                        CheckHeader(measurement.WhiteReference.ReadHeader(), "White References");
                    }
                    if (measurement.DarkReference != null)
                    {
                        CheckHeader(measurement.DarkReference.ReadHeader(), "Dark References");
                    }
                }

                var rawFile = measurement.RawFile;
                CheckHeader(rawFile.ReadHeader(), "Raw files");
            }

            // This opens the iterators of entry 0 and leaves measurementsIndex at 1; the white
            // iterator it opens is read a few lines below.
            SetNextMeasurement();

            var firstMeasurement = measurements[0];

            // The width, band count and sample format of the first measurement set every buffer
            // size, so all later measurements are read with these sizes.
            var rawHeader = firstMeasurement.RawFile.ReadHeader();
            ImageWidth = rawHeader.LineWidth.Value;
            ImageHeight = rawHeader.BandCount.Value;
            Wavelengths = string.Join(";", rawHeader.BandNames);
            DataSize = _rawDataSize = rawHeader.DataSize;
            ByteOrder = _rawByteOrder = rawHeader.ByteOrder;
            Interleave = _rawInterleave = rawHeader.Interleave;
            RgbBands = rawHeader.RgbBands;

            // Read while State is still Raw, so DataSize here is the raw sample size.
            var bufferSize = BufferSize;
            _rawDataBuffer = new DataBuffer(bufferSize, 0);

            ZalneTiaHeader = firstMeasurement.ZalneTiaHeader;

            if (useReferences)
            {
                var referenceType = firstMeasurement.ReferenceType();
                if (referenceType.Equals(RtFramePredictor.ReferenceTypeEnum.OnlyDark) || referenceType.Equals(RtFramePredictor.ReferenceTypeEnum.Both))
                {
                    SetDarkFormat(firstMeasurement.DarkReference.ReadHeader());
                }
                if (referenceType.Equals(RtFramePredictor.ReferenceTypeEnum.OnlyWhite) || referenceType.Equals(RtFramePredictor.ReferenceTypeEnum.Both))
                {
                    // Reads white frame 0 through the white iterator into the raw buffer, then
                    // clones the bytes. If the iterator is missing, the clone holds whatever the
                    // buffer already contains.
                    var whiteReferenceBuffer = FillDataBuffer(_rawDataBuffer, 0, _whiteIterator);
                    FirstWhiteFrame = whiteReferenceBuffer != null ? (byte[])whiteReferenceBuffer.Data.Clone() : null;
                    var rawHeaderWhite = firstMeasurement.WhiteReference.ReadHeader();
                    _whiteDataSize = rawHeaderWhite.DataSize;
                    _whiteByteOrder = rawHeaderWhite.ByteOrder;
                    // Reference buffers use their own sample size, since a reference file may
                    // store samples at a different size than the raw file.
                    _whiteDataBuffer = new DataBuffer(ImageHeight * ImageWidth * (int)rawHeaderWhite.DataSize, 0);
                    _whiteInterleave = rawHeaderWhite.Interleave;
                }
            }

            // Must run after RgbBands is set above, because GetMaxSignal falls back to it.
            MaxSignalValue = GetMaxSignal(firstMeasurement).MaxPixelValue;
        }

        /// <summary>
        /// A frame is one line of ImageHeight bands by ImageWidth pixels; for example, 100 bands
        /// times 1024 pixels times a DataSize value of 2 gives 204800 bytes.
        /// </summary>
        public int BufferSize => ImageHeight * ImageWidth * (int)DataSize;

        private void SetDarkFormat(RawHeader rawHeaderDark)
        {
            _darkDataSize = rawHeaderDark.DataSize;
            _darkByteOrder = rawHeaderDark.ByteOrder;
            _darkDataBuffer = new DataBuffer(ImageHeight * ImageWidth * (int)rawHeaderDark.DataSize, 0);
            _darkInterleave = rawHeaderDark.Interleave;
        }

        private MaxSignal GetMaxSignal(Measurement measurement)
        {
            if (File.Exists(Path.Combine(measurement.Folder, "measurement.xml")))
            {
                try
                {
                    var md = new Measurement(measurement.Folder, new RtWorkflow()).MetaDataProperties;
                    // Any exception while reading the metadata is swallowed, and a missing
                    // MaxSignal entry falls through to the calculation below.
                    if (md.GetNumberNullIfMissing("MaxSignal") is {} maxSignal) return new MaxSignal((float)maxSignal);
                }
                catch
                {
                    //Missing from measurement - will calculate
                }
            }
            // Uses the header's RgbBands or its default when none were set from the raw header.
            return ApplyChangesHandler.GetOrCalculateMaxSignal(measurement, RgbBands ?? measurement.RawFile.ReadHeader().RgbBandsOrDefault(), false);
        }

        private static void CheckHeader(RawHeader rawHeader, string name)
        {
            // Any interleave other than BIL, BIP or BSQ stops construction with an
            // ArgumentException that names the file group.
            if (rawHeader.Interleave != Interleave.InterleavedByLine && rawHeader.Interleave != Interleave.InterleavedByPixel && rawHeader.Interleave != Interleave.Sequential)
            {
                throw new ArgumentException("Only BIL, BIP, and BSQ interleaving formats supported for " + name);
            }
        }

        private void SetNextMeasurement()
        {
            // Wraps around; for example, with 3 measurements an index of 3 is reset to 0, so entry
            // 0 is loaded and the index becomes 1.
            if (measurementsIndex >= measurements.Count) measurementsIndex = 0;
            if (measurementsIndex < measurements.Count) SetCurrentMeasurement(measurements[measurementsIndex]);
            measurementsIndex++;
        }

        public void Reset()
        {
            // Indexes entry 0 directly, so it relies on the list not being empty.
            measurementsIndex = 0;
            SetCurrentMeasurement(measurements[measurementsIndex]);
        }

        private void SetCurrentMeasurement(Measurement measurement)
        {
            ArgumentNullException.ThrowIfNull(measurement, nameof(measurement));
            // A measurement without data is skipped and the previously opened iterators stay in
            // use.
            if (!measurement.HasData()) return;

            // All old iterators are disposed first. A measurement that lacks a reference therefore
            // leaves that iterator null, and HasDarkReference, HasAnyReferenceSet and the State
            // setter see it as absent.
            CloseIterators();

            _rawFile = measurement.RawFile.File;
            var rawHeader = measurement.RawFile.ReadHeader();
            _frameCount = rawHeader.FrameCount;
            _rawIterator = new FrameIterator(_rawFile, rawHeader);

            if (_useReferences)
            {
                var referenceType = measurement.ReferenceType();
                if (referenceType.Equals(RtFramePredictor.ReferenceTypeEnum.OnlyDark) || referenceType.Equals(RtFramePredictor.ReferenceTypeEnum.Both))
                {
                    var darkReference = measurement.DarkReference;
                    var rawHeaderDark = darkReference.ReadHeader();
                    _darkReferenceFrameCount = rawHeaderDark.FrameCount.Value;
                    _darkIterator = new FrameIterator(darkReference.File, rawHeaderDark);
                    // The dark format is taken from the first measurement that has a dark
                    // reference; later ones reuse it.
                    if (_darkDataBuffer == null)
                    {
                        SetDarkFormat(rawHeaderDark);
                    }
                }
                if (referenceType.Equals(RtFramePredictor.ReferenceTypeEnum.OnlyWhite) || referenceType.Equals(RtFramePredictor.ReferenceTypeEnum.Both))
                {
                    var whiteReference = measurement.WhiteReference;
                    var rawHeaderWhite = whiteReference.ReadHeader();
                    _whiteReferenceFrameCount = rawHeaderWhite.FrameCount.Value;
                    _whiteIterator = new FrameIterator(whiteReference.File, rawHeaderWhite);
                }
            }
        }

        public StateType State
        {
            get
            {
                // Both the getter and the setter lock StateLock, so a reader never sees a state
                // half-way through a switch.
                lock (StateLock)
                {
                    return _state;
                }
            }
            set
            {
                lock (StateLock)
                {
                    var newState = value;
                    // Setting the same state again does nothing, so the saved frame position is
                    // not overwritten.
                    if (newState == _state)
                    {
                        return;
                    }
                    //Save
                    switch (_state)
                    {
                        // Saves the current position into the slot of the state being left, so
                        // returning to that state later resumes there.
                        case StateType.Raw:
                            _frameIndex.SetCurrentRawFrameIndexToCurrentFrameIndex();
                            break;
                        case StateType.Dark:
                            _frameIndex.SetCurrentDarkReferenceFrameIndexToCurrentFrameIndex();
                            break;
                        case StateType.White:
                            _frameIndex.SetCurrentWhiteReferenceFrameIndexToCurrentFrameIndex();
                            break;
                        default:
                            throw new Exception("Please handle new state");
                    }
                    // Dark and White throw before any field changes, so a failed switch leaves the
                    // format and _state as they were; _state is only assigned after the switch
                    // succeeds.
                    switch (newState)
                    {
                        case StateType.Raw:
                            DataSize = _rawDataSize;
                            ByteOrder = _rawByteOrder;
                            Interleave = _rawInterleave;
                            _frameIndex.SetCurrentFrameIndexToCurrentRawFrameIndex();
                            break;
                        case StateType.Dark:
                            if (_darkIterator == null)
                            {
                                throw new Exception("Cannot set state to DarkReferenceHandler, because camera does not have a dark reference");
                            }
                            DataSize = _darkDataSize;
                            ByteOrder = _darkByteOrder;
                            Interleave = _darkInterleave;
                            _frameIndex.SetCurrentFrameIndexToCurrentDarkReferenceFrameIndex();
                            break;
                        case StateType.White:
                            if (_whiteIterator == null)
                            {
                                throw new Exception("Cannot set state to WhiteReferenceHandler, because camera does not have a white reference");
                            }
                            DataSize = _whiteDataSize;
                            ByteOrder = _whiteByteOrder;
                            Interleave = _whiteInterleave;
                            _frameIndex.SetCurrentFrameIndexToCurrentWhiteReferenceFrameIndex();
                            break;
                        default:
                            throw new Exception("Please handle new state");
                    }
                    //Change
                    _state = newState;
                }
            }
        }

        public DataBuffer GetDataFromCurrentFrame()
        {
            DataBuffer dataBuffer;
            // Reads without taking StateLock. If the stream has no iterator, the buffer comes back
            // with its previous contents.
            switch (_state)
            {
                case StateType.Raw:
                    dataBuffer = FillDataBuffer(_rawDataBuffer, _frameIndex.CurrentFrameIndex, _rawIterator);
                    break;
                case StateType.Dark:
                    dataBuffer = FillDataBuffer(_darkDataBuffer, _frameDarkIndex.CurrentDarkReferenceFrameIndex, _darkIterator);
                    break;
                case StateType.White:
                    dataBuffer = FillDataBuffer(_whiteDataBuffer, _frameWhiteIndex.CurrentWhiteReferenceFrameIndex, _whiteIterator);
                    break;
                default:
                    throw new Exception("Please handle new state");
            }
            return dataBuffer;
        }

        /// <summary>         
        /// Step to next frame - after the last raw frame, continues with the next measurement.
        /// </summary>
        public void IncreaseIndex()
        {
            switch (_state)
            {
                case StateType.Raw:
                    // A wrap is detected when the index comes out smaller than before, and only
                    // then is the next measurement loaded; for example, going from the last frame
                    // back to 0 triggers it.
                    var previousIndex = _frameIndex.CurrentFrameIndex;
                    _frameIndex.SetCurrentFrameIndex(_frameCount.Value);
                    if (previousIndex > _frameIndex.CurrentFrameIndex)
                    {
                        SetNextMeasurement();
                    }
                    break;

                case StateType.Dark:
                    // Dark and white positions advance with the frame count of the current
                    // reference file as their limit.
                    _frameDarkIndex.SetCurrentFrameIndex(_darkReferenceFrameCount);
                    _frameDarkIndex.SetCurrentDarkReferenceFrameIndexToCurrentFrameIndex();
                    break;

                case StateType.White:
                    _frameWhiteIndex.SetCurrentFrameIndex(_whiteReferenceFrameCount);
                    _frameWhiteIndex.SetCurrentWhiteReferenceFrameIndexToCurrentFrameIndex();
                    break;

                default:
                    throw new Exception("Please handle new state");
            }
        }

        /// <summary>
        /// Copies at most the buffer's capacity and records the copied length; for example, a
        /// 300-byte frame into a 200-byte buffer copies 200 bytes and sets Length to 200. A null or
        /// disposed iterator leaves the buffer unchanged.
        /// </summary>
        private static DataBuffer FillDataBuffer(DataBuffer dataBuffer, int lineNumber, FrameIterator iterator)
        {
            if (iterator != null)
            {
                try
                {
                    var data = iterator.ReadFrameAt(lineNumber).PixelLine.PixelData.Data;
                    Buffer.BlockCopy(data, 0, dataBuffer.Data, 0, Math.Min(dataBuffer.MaxLength, data.Length));
                    dataBuffer.Length = Math.Min(dataBuffer.MaxLength, data.Length);
                }
                catch (ObjectDisposedException)
                { }
                
            }

            return dataBuffer;
        }

        public void ReversePosition()
        {
            switch (_state)
            {
                case StateType.Raw:
                    // Moves the file iterator back one frame, never below frame 0; the FrameIndex
                    // positions are not changed here.
                    _rawIterator?.SeekToFrame(Math.Max(0, _rawIterator.CurrentFrame - 1));
                    break;
                case StateType.Dark:
                    _darkIterator?.SeekToFrame(Math.Max(0, _darkIterator.CurrentFrame - 1));
                    break;
                case StateType.White:
                    _whiteIterator?.SeekToFrame(Math.Max(0, _whiteIterator.CurrentFrame - 1));
                    break;
            }
        }

        /// <summary>
        /// Reflects only the references of the currently loaded measurement.
        /// </summary>
        public bool HasAnyReferenceSet()
        {
            return _darkIterator != null || _whiteIterator != null;
        }

        public bool HasNoRawFrames()
        {
            //no raw frames
            var fileInfo = new FileInfo(_rawFile);
            // An empty raw file counts as having no frames; this reads the raw path set by the
            // last loaded measurement.
            return fileInfo.Length == 0;
        }

        public bool HasDarkReference()
        {
            return _darkIterator != null;
        }

        /// <summary>
        /// Each iterator is nulled after it is disposed, so a second call and the null checks
        /// elsewhere are harmless.
        /// </summary>
        private void CloseIterators()
        {
            _rawIterator?.Dispose();
            _rawIterator = null;

            _darkIterator?.Dispose();
            _darkIterator = null;

            _whiteIterator?.Dispose();
            _whiteIterator = null;
        }

        public void CleanUp()
        {
            CloseIterators();

            if (measurements != null)
            {
                foreach (var measurement in measurements)
                {
                    measurement.CleanUp();
                }

                // After this the list is empty, so Reset, which reads entry 0, cannot be used
                // again.
                measurements.Clear();
            }
        }
    }
}
