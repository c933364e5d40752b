/*
 * Re-runs a workflow's prediction over stored measurements and writes the results back. Perform
 * builds one frame predictor, one evaluation worker and one average holder from the first
 * measurement that has raw data, then passes each measurement in turn to
 * ApplyChangesToMeasurement. That method streams raw frames in chunks through the predictor and
 * queues each finished object measurement as an evaluation job. It then queues a root job whose
 * callback attaches the collected child samples and saves XML, prediction files and thumbnail
 * through SaveCallback. Max signal, conversion target and value correction are written into
 * measurement metadata, where GetOrCalculateMaxSignal and ShouldUpdateRootSpectrum read them back
 * on later runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MathNet.Numerics;
using NLog;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Raw.ImageWriter;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Evaluate;
using Jallavia.Breeze.Api.RealTime.Strategy;
using static Jallavia.Breeze.Api.Util.Type.IntegrationTime;
using Jallavia.Breeze.Api.Util.XmlProperties;
using Jallavia.Hardware.Device.Util;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using Jallavia.Breeze.Api.Util.Threads;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;

namespace Jallavia.Breeze.Api.Entry.Measurements;

public static class ApplyChangesHandler
{
	private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
	/// <summary>
	/// Chunk count handed to every predictor built here; it comes back as predictor.Chunks when raw
	/// frames are iterated, and since it is a mutable static a change affects all later Perform
	/// calls.
	/// </summary>
	public static int DefaultChunks = 5;
	
	public static void Perform(
		IBreezeProgress pManager,
		List<Measurement> measurements,
		bool updateMeasurementXmls = true,
		bool updatePredictionFiles = true,
		bool updateThumbnails = true,
		bool updateRootSpectrum = true,
		bool useHardwareAcceleration = false,
		bool reuse = false,
		bool saveOnnxInputImages = false)
	{
		// An empty list fails here; a list whose measurements all lack raw data fails in
		// MeasurementWithDataOrThrow instead.
		if (measurements.Count == 0)
			throw new Exception("No measurements with data to apply changes to");
		
		// Header, workflow, RGB bands, max signal and integration time are taken from this one
		// measurement and used for every measurement in the list.
		Measurement firstMeasurement = MeasurementWithDataOrThrow(measurements);
		RawHeader rawHeader = firstMeasurement.RawFile.ReadHeader();
		RtWorkflow? workflow = firstMeasurement.Workflow;
		// Sets MaxWidth on the workflow object that the measurement itself holds, so the change
		// persists beyond this call.
		workflow.MaxWidth = rawHeader.LineWidth.Value;
		RgbBands rgbBands = rawHeader.RgbBandsOrDefault();
		bool isXray = IsXRay(firstMeasurement.MetaDataProperties);
		MaxSignal maxSignal = GetOrCalculateMaxSignal(firstMeasurement, rgbBands, isXray);
		IntegrationTimes integrationTimes = new IntegrationTimes(firstMeasurement.MetaDataProperties.IntegrationTime());

		using WorkflowInfo workflowInfo = new WorkflowInfo(measurements, rgbBands, maxSignal, xRayData: isXray)
			{ LiveAverage = false, UseHardwareAcceleration = useHardwareAcceleration, SaveOnnxInputImages = saveOnnxInputImages, BandNames = rawHeader.BandNames };
		
		using RtFramePredictor predictor = new RtFramePredictor(
			pManager,
			workflow, 
			workflowInfo, 
			rawHeader.BandCount, 
			rawHeader.LineWidth,
			rawHeader.BandNames,
			rgbBands,
			maxSignal,
			integrationTimes, 
			null, 
			DefaultChunks, 
			null
		);

		predictor.AnalyseTree.Root.ChangeObjectMode(ObjectMode.ObjectShape, true);
		predictor.AnalyseTree.Root.ChangeObjectMode(ObjectMode.Averages, true);
		workflowInfo.OptimizerRgbBands = rgbBands.FromActual(predictor.Optimizer.ActualBandArray);

		// Resolution also comes from the first measurement with data, so all measurements are
		// evaluated at that resolution.
		EvaluateWorker evaluateWorker = new EvaluateWorker(ResolutionFromMeasurement(MeasurementWithDataOrThrow(measurements)), new ExceptionHandlingThread.ThreadExceptionCallback(_ => false), predictor.WorkflowInfo);
		RtModuleHolder holder = predictor.AverageHolder();
		// An average module is only attached when metadata is being updated; otherwise
		// averageRtModule stays null and no spectrum is computed.
		bool addMeasurementMetaData = updateMeasurementXmls;
		// Each measurement gets its own thumbnail writer, so one thumbnail holds only its frames.
		Func<MeasurementImageWriter.Live> newLiveWriter = () => new MeasurementImageWriter.Live(
			rawHeader.LineWidth, 
			workflowInfo.OptimizerRgbBands,
			workflowInfo.MaxSignalForVisualization,
			workflow.Histogram.Update(isXray)
		);

		// Computed once and compared against each measurement's stored ConvertedTo value below.
		var referenceConvertTo = workflowInfo.GetConvertTo();
		int i = 1;
		foreach (Measurement measurement in measurements)
		{
			if (pManager.IsAborted())
				break;

			var metaData = measurement.MetaDataProperties;
			var measurementMaxSignal = metaData.GetNumberNullIfMissing("MaxSignal");
			// A stored value of 1 counts as unset, as in GetOrCalculateMaxSignal, and is replaced
			// by the shared max signal of the first measurement.
			if (measurementMaxSignal == null || measurementMaxSignal == 1)
				metaData.Add("MaxSignal", maxSignal.Value.ToString(CultureInfo.InvariantCulture));
			
			float[]? rootSpectrum = null;
			var measurementRootSpectrum = measurement.RootSample.SamplePath.GetAverageProfile();
			AverageRtModule? averageRtModule = null;
			if (addMeasurementMetaData)
			{
				averageRtModule = new AverageRtModule(predictor.Blocks);
				holder.SetAverageRtModule(averageRtModule);
			}
			
			// ShouldUpdateRootSpectrum runs first on every pass and may write ConvertedTo or
			// ValueCorrection into the metadata. Example: both stored values match, the stored
			// profile has BandCount entries and updateRootSpectrum is false, so the stored profile
			// is reused and the holder gets no average module.
			if (!ShouldUpdateRootSpectrum(measurementRootSpectrum, rawHeader, metaData, referenceConvertTo, workflow.ApplyValueCorrection) && !updateRootSpectrum)
			{
				holder.SetAverageRtModule(null);
				rootSpectrum = measurementRootSpectrum;
			}

			if (reuse)
				predictor.SetMeasurementForReuse(measurement);

			// The post-increment yields "1 of 3", "2 of 3" and so on for a three-item list.
			var indexText = $"{i++} of {measurements.Count}";
			ApplyChangesToMeasurement(pManager, predictor, evaluateWorker, newLiveWriter(), 
				averageRtModule, measurement, rootSpectrum, 
				updateMeasurementXmls, updatePredictionFiles, updateThumbnails, indexText, maxSignal);
			pManager.IncStepGroup();
		}
		
		try
		{
			// The last measurement's root job is only queued, not awaited, inside the loop, so
			// this wait lets it finish before teardown.
			evaluateWorker.WaitOrThrow(pManager.Token);
		}
		finally
		{
			// Runs even on abort or failure, so the worker stops and the sample pool is cleared
			// before the method exits.
			evaluateWorker.StopAndWaitUntilFinished();
			predictor.Dispose();
			
			SamplePool.ClearInstance();
			MemoryDiagnostics.ForceGC();
		}
	}
	
	/// <summary>
	/// Each mismatch is recorded in the metadata before returning true, and the checks stop at the
	/// first one. Example: a missing ConvertedTo is written and true is returned without
	/// ValueCorrection being checked. The comparison against bool.ToString is case-sensitive
	/// ("True"/"False"). When both values match, only a null profile or one whose length differs
	/// from the header's band count triggers an update.
	/// </summary>
	public static bool ShouldUpdateRootSpectrum(float[]? profile, RawHeader header, MetaDataProperties metaData, 
		RtWorkflow.ReferenceConvertTo convertTo, bool applyValueCorrection)
	{
		var convertToInMetaData = metaData.GetValueNullIfMissing("ConvertedTo");
		if (convertToInMetaData == null || !RtWorkflow.ParseConvertTo(convertToInMetaData).Equals(convertTo))
		{
			metaData.Add("ConvertedTo", convertTo.ToString());
			return true;
		}
		var valueCorrectionInMetaData = metaData.GetValueNullIfMissing("ValueCorrection");
		if (valueCorrectionInMetaData== null || !valueCorrectionInMetaData.Equals(applyValueCorrection.ToString()))
		{
			metaData.Add("ValueCorrection", applyValueCorrection.ToString());
			return true;
		}
		
		return profile == null || profile.Length != header.BandCount.Value;
	}
	
	private static void ApplyChangesToMeasurement(IBreezeProgress pManager, RtFramePredictor predictor, EvaluateWorker evaluateWorker, MeasurementImageWriter.Live liveWriter,
		AverageRtModule? averageRtModule, Measurement measurement, float[]? rootSpectrum, bool updateMeasurementXmls, 
		bool updatePredictionFiles, bool updateThumbnails, string indexText, MaxSignal maxSignal)
	{
		// Runs before RtReference is built, so the measurement already carries any references
		// created there.
		var (white, dark) = ConfigureReferences(predictor.WorkflowInfo.ReferenceType, measurement, maxSignal);
		RtReference references = new RtReference(measurement);

		// A thumbnail is only produced when none exists on disk yet.
		var generateThumbnail = updateThumbnails && !File.Exists(measurement.ThumbnailFile());
		var rawHeader = measurement.RawFile.ReadHeader();
		var frameCount = rawHeader.FrameCount.Value;
		pManager.InfoText = $"Predicting {measurement.Name}  ({indexText})";
		pManager.SetMaximumAndReset(frameCount);

		var measurementIdentification = new RtObjectIdentification(predictor.Workflow, predictor.WorkflowInfo, new ByObjectParallelIdentificationMeasurementStrategy());
		// Filled from evaluation callbacks on the worker and read by the root job's callback once
		// all object jobs are done.
		List<Sample> rootSamples = new();

		// Queues a job only when identification reports a finished object measurement; the job's
		// callback frees that object's frames and keeps its root sample as a future child.
		void EvaluateIfEnded(RtObjectIdentification.MeasurementEndInformation measurementEndInformation)
		{
			if (measurementEndInformation.MeasurementEnded)
			{
				RtFramesAndRefs framesAndRefs =
					new RtFramesAndRefs(measurementEndInformation.FrameStackList, white, dark, measurement);

				var measurementEndEvaluateJob = new EvaluateJob(framesAndRefs, measurementEndInformation.BaseArea, measurementEndInformation.FrameNumber,
					evaluation =>
					{
						evaluation.FrameAndRefs.CleanUp();
						rootSamples.Add(evaluation.RootSample);
					});

				evaluateWorker.QueueJob(measurementEndEvaluateJob);
			}
		}

		foreach (var chunk in measurement.RawFile.ReadFramesIterator(predictor.Chunks))
		{
			if (pManager.IsAborted())
				break;

			// The chunk holds its stacks until the thumbnail has read them; then those that no
			// object measurement holds go back to their pools.
			var outputFrames = new RtFrameStackList(chunk.Count);
			predictor.Apply(chunk, references, pManager).ForEach(outputFrames.Add);
			for (int i = 0; i < outputFrames.Count; i++)
			{
				EvaluateIfEnded(measurementIdentification.ApplyFrameAndReturnMeasurementEnd(outputFrames[i]));
			}

			if (generateThumbnail)
				liveWriter.AddFrames(outputFrames);
			// Releasing comes after the thumbnail writer has read the frames.
			outputFrames.ReleaseFrameStacks();
		}
		// The measurement still running after the last line ends with the file.
		EvaluateIfEnded(measurementIdentification.EndMeasurement());
		
		liveWriter.Finish(measurement);
		pManager.Finished();

		if (averageRtModule != null)
		{
			// A reused stored profile takes precedence; only when it is null is the average taken
			// from the frames just applied. Clear then resets the module.
			rootSpectrum = rootSpectrum ?? averageRtModule.CalculateAverage();
			averageRtModule.Clear();
		}

		// The root job gets an empty frame list and carries the spectrum instead.
		var rootFramesAndRefs = new RtFramesAndRefs(new RtFrameStackList(), white, dark, measurement) {
			RootSpectrum = rootSpectrum
		};

		try
		{
			// Waiting first ensures every object job has added its sample to rootSamples before
			// the root callback reads the list.
			evaluateWorker.WaitOrThrow(pManager.Token);
			
			var rootEvaluateJob = new EvaluateJob.EvaluateJobRoot(
				rootFramesAndRefs, 
				new SpatialRectangleObject(0, 0, rawHeader.LineWidth.Value, frameCount), 
				evaluation =>
				{
		    		for (int i = 0; i < rootSamples.Count; i++)
		    			evaluation.RootSample.AddChild(rootSamples[i]);
		    		
					SaveCallback(measurement, predictor.WorkflowInfo, evaluation, updateMeasurementXmls, updatePredictionFiles, generateThumbnail);
				});
		    
			evaluateWorker.QueueJob(rootEvaluateJob);
		}
		catch (OperationCanceledException)
		{
			// Abort is happening, pass through
		}
		catch (Exception)
		{
			// Frees the root frames on any failure other than cancellation, then rethrows the same
			// exception.
			rootFramesAndRefs.CleanUp();
		    throw;
		}
	}

	/// <summary>
	/// When the reference type is not None, missing references are synthesised and stored on the
	/// measurement, so later calls reuse them: white is one frame filled with 80% of max signal
	/// (4095 gives 3276), dark is one frame of zeros. With None, existing references are returned
	/// as they are, possibly null.
	/// </summary>
	public static (WhiteReference?, DarkReference?) ConfigureReferences(RtFramePredictor.ReferenceTypeEnum ReferenceType, Measurement measurement, MaxSignal maxSignal)
	{
		var white = measurement.WhiteReference;
		var dark = measurement.DarkReference;
		var rawHeader = measurement.RawFile.ReadHeader();
		
		if (!ReferenceType.Equals(RtFramePredictor.ReferenceTypeEnum.None))
		{
			if (white == null)
				white = measurement.WhiteReference = new WhiteReference([RawHelper.CreateFromValue(rawHeader, maxSignal.Value * .8f)]);
			if (dark == null)
				dark = measurement.DarkReference = new DarkReference([RawHelper.CreateFromValue(rawHeader, 0)]);
		}

		return (white, dark);
	}
	
	/// <summary>
	/// Called from the root job on the worker. With updateMeasurementXmls it replaces the root
	/// sample, applies descriptors, copies reference values from the old root to the new one and
	/// saves; otherwise it saves only when a thumbnail was generated. It then frees the frames and
	/// returns the evaluation's root sample to the camera's pool.
	/// </summary>
	private static void SaveCallback(Measurement measurement, WorkflowInfo workflowInfo, WorkflowEvaluation evaluation, bool updateMeasurementXmls, bool updatePredictionFiles, bool generateThumbnail)
	{
		if (updateMeasurementXmls)
		{
			var old = measurement.RootSample;
			measurement.ReplaceRootSample(evaluation.RootSample);
			measurement.SetApplyChangedNeeded(false);
			measurement.PerformMeasurementDescriptors(evaluation.FrameAndRefs);
			ReferenceValueCopyer.Apply(measurement.Workflow, old, measurement.RootSample);
			measurement.Save();
		}
		else if (generateThumbnail)
			measurement.Save();

		if (updatePredictionFiles)
			UpdatePredictionFiles(measurement, evaluation.FrameAndRefs);

		evaluation.FrameAndRefs.CleanUp();		
		SamplePool.Instance(workflowInfo.CameraId).Release(evaluation.RootSample);
	}
	
	/// <summary>
	/// Calculate maximum signal from the measurements header data.
	/// </summary>
	/// <param name="measurement"> A measurement </param>
	/// <param name="rgbBands"> Currently used rgb bands </param>
	/// <param name="isXray"> If the measurement is acquired with a X-Ray camera </param>
	/// <returns> The max signal for the complete measurement. </returns>
	public static MaxSignal GetOrCalculateMaxSignal(Measurement measurement, RgbBands rgbBands, bool isXray = false)
	{
		var metaData = measurement.MetaDataProperties;
		var measurementMaxSignal = metaData.GetNumberNullIfMissing("MaxSignal");
		// A missing value, 1 or NaN all lead to recalculation; the result is stored with the
		// invariant culture so it reads back the same under any locale.
		if (measurementMaxSignal != null && measurementMaxSignal != 1 && !double.IsNaN(measurementMaxSignal.Value))
			return new MaxSignal((float)measurementMaxSignal.Value);
		
		var calculatedMaxSignal = CalculateMaxSignal(measurement, rgbBands, isXray);
		metaData.Add("MaxSignal", calculatedMaxSignal.Value.ToString(CultureInfo.InvariantCulture));
		return calculatedMaxSignal;
	}
		
	private static MaxSignal CalculateMaxSignal(Measurement measurement, RgbBands rgbBands, bool isXray)
	{
		var rawFile = measurement.RawFile;
		// A positive header offset means the raw file starts with an embedded camera header; when
		// it cannot be read, the exception is swallowed and the fallbacks below are used.
		if(rawFile != null && rawFile.ReadHeader().HeaderOffset > 0)
		{
			try
			{
				var header = new Hardware.Device.Devices.Cameras.ZalneTiaHeader(rawFile.File);
				if (header.calibAvailable == 0)
				{
					return MaxSignal.FromBitShift(header.bitshift);
				}

			}
			catch { }
		}

		// Non-X-ray data is scanned frame by frame for its highest value, rounded up with ceiling
		// rounding.
		if (!isXray)
		{
			return MaxSignal.FromMaxValue(measurement.RawFile.ReadFrames(), rgbBands, MaxSignal.MaxSignalRounding.CeilingUlp);
		}

		// X-ray data is assumed to use the full 16-bit range.
		return new MaxSignal(65535);
	}
	
	/// <summary>
	/// A missing camera name defaults to "NA" and yields false. The simulator counts as X-ray only
	/// with a positive BaseLineOffset and Wavelength 2; offset 0 gives false whatever the
	/// wavelength.
	/// </summary>
	public static bool IsXRay(MetaDataProperties properties)
	{
		var cameraName = properties.GetValue("CameraName", "NA");
		switch (cameraName)
		{
			case "Detection Technology":
				return true;
			
			case "Jallavia Simulator Camera":
			{
				var offset = properties.GetNumberInt("BaseLineOffset", 0);
				var wavelength = properties.GetNumberInt("Wavelength", 0);
				if (offset > 0)
					return wavelength == 2;
				break;
			}
		}

		return false;
	}
	
	private static void UpdatePredictionFiles(Measurement measurement, RtFramesAndRefs framesAndRefs)
	{
		// Without model frames there is nothing to write, so existing result files are deleted
		// instead.
		if (framesAndRefs.Frames.HasModelFrames)
			PredictionRawAndHeaderFileWriter.WriteRawFileAndHeader(measurement.PredictionRawFile, framesAndRefs, measurement.External);
		else
			measurement.DeleteResultFiles();
	}

	private static Measurement MeasurementWithDataOrThrow(List<Measurement> measurements)
	{
		var measurement = MeasurementHelper.FirstMeasurementWithData(measurements);
		if (measurement == null)
			throw new Exception("No measurements with raw data to apply changes to");
		return measurement;
	}
	
	private static Resolution ResolutionFromMeasurement(Measurement measurement)
	{
		FieldOfView? offset = FieldOfView.FromMeasurementMetaValue(measurement);
		if (offset == null)
		{
			Logger.Debug($"Failed to parse field of view from measurement metadata, measurement {measurement.Name} uid: {measurement.Uid}");
			// An unparsable field of view is logged and falls back to a resolution of 1.
			return new Resolution(1);
		}		
		
		return new Resolution(offset, measurement.RawFile.ReadHeader().LineWidth);
	}
}
