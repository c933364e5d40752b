/*
 * Checks the real-time processing chain. It covers single modules built from XML setups (PLS,
 * centering, SNV, derivative, continuum removal, absorbance), pretreatment lists given as text,
 * and RtFramePredictor turning raw frames into reflectance and absorbance with white, dark and
 * binary-header references. It also runs a model holder tree block by block. Node and Matrix build
 * the XML elements and column-major FloatMatrix inputs, and each expected number is worked out by
 * hand in a nearby comment and compared after rounding.
 */
using System.Xml;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;

namespace Jallavia.Breeze.Runtime.Tests;

public class RealTimeModuleTests
{
    /// <summary>
    /// Returns the root element, ready to hand to the setup and analyse constructors.
    /// </summary>
    private static XmlNode Node(string xml)
    {
        var document = new XmlDocument();
        document.LoadXml(xml);
        return document.DocumentElement!;
    }

    /// <summary>
    /// Each column is one pixel's spectrum of `rows` bands, so the column count is the value count
    /// divided by rows; Matrix(3, 2, 4, 1, 0, 0, 3) is two pixels of three bands.
    /// </summary>
    private static FloatMatrix Matrix(int rows, params float[] columnMajor)
    {
        var matrix = new FloatMatrix(rows, columnMajor.Length / rows);
        columnMajor.CopyTo(matrix.Data, 0);
        return matrix;
    }

    [Fact]
    public void PlsModulePredictsWithTheGivenCoefficients()
    {
        // Two variables from three bands: y1 = x1 + 0.5 x2 - x3, y2 = 2 x3.
        var setup = new RtModelParameters.RtModuleSetup(Node(
            "<module name=\"Pls\"><matrix name=\"Bprim\" rows=\"2\">1 0.5 -1  0 0 2</matrix></module>"));
        var pls = new PlsRtModule(setup);
        var x = Matrix(3, 2, 4, 1, /* pixel 2 */ 0, 0, 3);
        var y = new FloatMatrix(2, 2);

        // The two trailing arguments are the thread and block indexes, as ApplyLocal passes them
        // further down.
        pls.Apply(x, y, 0, 0);

        // The output is column-major too: pixel [2, 4, 1] gives y1 = 3 and y2 = 2, then pixel [0,
        // 0, 3] gives y1 = -3 and y2 = 6.
        Assert.Equal([2 + 2 - 1, 2, 0 + 0 - 3, 6], y.Data);
    }

    private static RawFrame Frame(float value)
    {
        // A 2-band by 4-pixel frame whose eight cells, indexed band i / 4 and pixel i % 4, all
        // hold `value`.
        var frame = RawHelper.CreateFrame(DataSize.Short, new BandCount(2), new LineWidth(4), BandNames.FromIndex(2));
        for (var i = 0; i < 8; i++) frame[i / 4, i % 4] = value;
        return frame;
    }

    [Fact]
    public void PredictorConvertsRawFramesWithTheReferencesToReflectanceThenAbsorbance()
    {
        // Setting ConvertTo to Absorbance makes the predictor fill both the reflectance and the
        // absorbance frames, and the test checks both.
        var info = new WorkflowInfo(true, new FieldOfView(4), new LineWidth(4), new BandCount(2), new MaxSignal(4095))
            { ConvertTo = RtWorkflow.ReferenceConvertTo.Absorbance };
        using var predictor = new RtFramePredictor(BreezeProgressImpl.CreateEmpty(), new RtWorkflow(), info, new BandCount(2),
            new LineWidth(4), BandNames.FromIndex(2), new RgbBands(0, 1, 1), new MaxSignal(4095),
            new IntegrationTime.IntegrationTimes(null), null, 1, null);

        // Apply returns one frame stack per input frame; there is only one here.
        var stack = predictor.Apply([Frame(600)], new RtReference(new WhiteReference([Frame(1100)]), new DarkReference([Frame(100)])))[0];

        // (600 - 100) / (1100 - 100) = 0.5, and -log10(0.5) = 0.30103.
        Assert.All(Enumerable.Range(0, 8).Select(i => stack.ReflectanceFrame![i / 4, i % 4]), v => Assert.Equal(0.5f, v, 4));
        // The precision argument 4 compares to four decimal places.
        Assert.All(Enumerable.Range(0, 8).Select(i => stack.AbsorbanceFrame![i / 4, i % 4]), v => Assert.Equal(0.30103f, v, 4));
    }

    [Fact]
    public void BackgroundInTheBinaryHeaderIsTheDarkOfTheRangeToo()
    {
        // A "NOFIMA S" header of 2 bands by 4 pixels whose background is 300 everywhere.
        var bytes = new MemoryStream();
        using (var writer = new BinaryWriter(bytes))
        {
            // The 8-byte tag is followed by the two uint32 dimensions, then zeros for the leading
            // 2 + 2 + 2 + 8 doubles and the eight background values.
            writer.Write("NOFIMA S"u8);
            writer.Write(2u);
            writer.Write(4u);
            foreach (var v in new double[2 + 2 + 2 + 8].Concat(Enumerable.Repeat(300.0, 8)))
                writer.Write(v);
        }
        var references = new RtReference(new WhiteReference([Frame(1100)]), new DarkReference([Frame(100)]));
        // The binary header is set on the references at index 0, beside the white frame of 1100
        // and the dark frame of 100.
        references.BinaryHeader[0] = new ZalneTiaHeader(bytes.ToArray());
        var info = new WorkflowInfo(true, new FieldOfView(4), new LineWidth(4), new BandCount(2), new MaxSignal(4095))
            { ConvertTo = RtWorkflow.ReferenceConvertTo.Reflectance };
        // With UseDarkRefAfter set, the expected result uses the header's background of 300 as the
        // dark, not the 100 of the DarkReference frame.
        using var predictor = new RtFramePredictor(BreezeProgressImpl.CreateEmpty(), new RtWorkflow { UseDarkRefAfter = true }, info,
            new BandCount(2), new LineWidth(4), BandNames.FromIndex(2), new RgbBands(0, 1, 1), new MaxSignal(4095),
            new IntegrationTime.IntegrationTimes(null), null, 1, null);

        var stack = predictor.Apply([Frame(600)], references)[0];

        // (600 - 300) / (1100 - 300) = 0.375.
        Assert.All(Enumerable.Range(0, 8).Select(i => stack.ReflectanceFrame![i / 4, i % 4]), v => Assert.Equal(0.375f, v, 4));
    }

    [Fact]
    public void AbsorbanceIsMinusLog10OfReflectanceAndBlankedPixelsStayZero()
    {
        // Two pixels of two bands: [0.1, 1] and [0.01, 0]. -log10 gives 1, 0 and 2, while the 0
        // cell is left at 0 rather than made infinite.
        var matrix = Matrix(2, 0.1f, 1f, 0.01f, 0f);

        new AbsorbanceRtModule().Apply(matrix, 0);
        Assert.Equal([1f, 0f, 2f, 0f], matrix.Data.Select(v => MathF.Round(v, 5)));

        // Converting back gives 10 to the power of minus the absorbance; the blanked fourth cell
        // isn't checked.
        new AbsorbanceToReflectance().Apply(matrix, 0);
        Assert.Equal([0.1f, 1f, 0.01f], matrix.Data.Take(3).Select(v => MathF.Round(v, 5)));
    }

    [Fact]
    public void PretreatmentsFromSetupsRunInOrderAndUnknownOnesAreSkipped()
    {
        // The list includes an unknown module name and a lower-case "derivative" to test skipping
        // and name matching.
        var list = new RtModelParameters.RtModuleSetupList(Node(
            "<forward><module name=\"Center\"><vector name=\"vector\">1 1 1 1</vector></module>" +
            "<module name=\"Unknown\"/><module name=\"SNV\"/>" +
            "<module name=\"derivative\"/></forward>"));
        var modules = new List<IRtModule>();
        // The last argument is the block count, 1 here.
        RtModelHolderHelper.AddModulesFromSetupList(list, modules, 1);
        // The unknown module is dropped, the order of the others is kept and the names come out in
        // their canonical case.
        Assert.Equal(["Center", "SNV", "Derivative"], modules.Select(m => m.ToString()));

        // Centered [0 2 4 6]: mean 3, sample sd sqrt(20/3); SNV then derivative x[i+1] - x[i].
        var x = Matrix(4, 1, 3, 5, 7, /* flat pixel */ 2, 2, 2, 2);
        foreach (var module in modules)
        {
            module.Apply(x, 0);
        }
        // After centering, pixel 1 is [0, 2, 4, 6]; SNV divides by sqrt(20 / 3) ≈ 2.582, so
        // neighbours differ by 2 / 2.582 ≈ 0.7746. The flat pixel becomes constant and ends as
        // zeros.
        float step = 2 / MathF.Sqrt(20f / 3);
        Assert.Equal(new[] { step, step, step, 0, 0, 0, 0, 0 }.Select(v => MathF.Round(v, 4)),
            x.Data.Select(v => MathF.Round(v, 4)));
    }

    [Fact]
    public void TransformationTextGivesThePretreatmentsInOrder()
    {
        // Entries are split on semicolons with any spacing, and Savitzky-Golay takes four
        // arguments.
        var parameter = new TransformationParameter { ValueStr = "savitzky-golay(2,2,2,0); snv;derivative(2)" };
        Assert.Equal(["Savitzky-Golay", "SNV", "Derivative"], parameter.Modules(1).Select(m => m.ToString()));

        // Two arguments are too few for Savitzky-Golay, so building the modules throws
        // FormatException.
        parameter.ValueStr = "savitzky-golay(2,2)";
        Assert.Throws<FormatException>(() => parameter.Modules(1));
    }

    [Fact]
    public void ContinuumRemovalDividesByTheUpperHull()
    {
        var setup = new RtModelParameters.RtModuleSetup(Node("<module name=\"continuumremoval\"/>"));
        // Hull through bands 0 and 4 (both 1); band 2 dips to 0.5, band 1 and 3 to 0.75.
        var x = Matrix(5, 1, 0.75f, 0.5f, 0.75f, 1);

        // One pixel of five bands: dividing by the hull value of 1 leaves every band unchanged, so
        // the result equals the input.
        new ContinuumRemovalRtModule(setup).Apply(x, 0);

        Assert.Equal([1, 0.75f, 0.5f, 0.75f, 1], x.Data);
    }

    /// <summary>
    /// A PLS holder as the quantification holders are built: forward pretreatments and the Pls
    /// module read from the analyse's model element.
    /// </summary>
    private sealed class PlsHolder : RtModelModuleHolder
    {
        /// <summary>
        /// The prediction step, kept apart from PreProcessingModules so that it runs after every
        /// pretreatment.
        /// </summary>
        private readonly PlsRtModule _pls;

        /// <summary>
        /// Reads the "Pls" module of the model and appends the forward pretreatments to
        /// PreProcessingModules, in the order the setup lists them.
        /// </summary>
        public PlsHolder(Analyse analyse, BandCount bands, LineWidth width, int blocks)
            : base(analyse, analyse.ModelParameters, bands, width, BandNames.FromIndex(bands.Value), blocks)
        {
            _pls = new PlsRtModule(analyse.ModelParameters.Model.GetModule("Pls"));
            RtModelHolderHelper.AddModulesFromSetupList(analyse.ModelParameters.Model.Forward, PreProcessingModules, blocks);
        }

        /// <summary>
        /// The result band names are the PLS module's "variables" strings, so the holder here
        /// exposes ["fat"].
        /// </summary>
        protected override IList<string> CreateBandNamesFromVariableNames(Analyse analyse, RtModelParameters modelParameter) =>
            modelParameter.Model.GetModule("Pls").GetStringArray("variables");

        /// <summary>
        /// Pretreatments change the block's input matrix in place, then PLS writes that block of
        /// the result frame.
        /// </summary>
        protected override void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame, BlockInfo blockInfo)
        {
            var matrix = preProcessingFrame.GetMatrix(blockInfo.Block);
            foreach (var module in PreProcessingModules)
            {
                module.Apply(matrix, blockInfo.Block);
            }
            _pls.Apply(matrix, resultFrame.GetMatrix(blockInfo.Block), blockInfo.Thread, blockInfo.Block);
        }

        /// <summary>
        /// Adds a quantification result frame as wide as the incoming frame to the stack, where
        /// GetResultFrame later finds it.
        /// </summary>
        public override void PoolNewFrame(RtFrameStack frameStack, Jallavia.Breeze.Api.Frames.Frame frame, int chunk, int blocks) =>
            frameStack.AddModelFrame(new RtModelFrame(Analyse, BandNames, new LineWidth(frame.Columns.Value), blocks,
                RtModelFrame.ModelFrameType.Quantification));
    }

    [Fact]
    public void ModelHolderFromWorkflowXmlRunsPretreatmentModelAndChildHolders()
    {
        var analyse = new Analyse(Node(
            "<analyse id=\"a1\" name=\"Fat\" method=\"QuantificationPls\"><property id=\"p1\" name=\"fat\"/>" +
            "<model><rtmodel name=\"m\"><forward><module name=\"center\"><vector name=\"vector\">1 2 3</vector></module></forward>" +
            "<modules><module name=\"Pls\"><strings name=\"variables\">fat</strings>" +
            "<matrix name=\"Bprim\" rows=\"1\">1 0.5 -1</matrix></module></modules></rtmodel></model></analyse>"));
        // The five-pixel line is processed as two blocks.
        const int width = 5, blocks = 2;
        var holder = new PlsHolder(analyse, new BandCount(3), new LineWidth(width), blocks);
        // The child holder works on the one-band prediction named "fat".
        var child = new RtAbsorbanceModuleHolder(new BandCount(1), new LineWidth(width), new BandNames("fat"), 1, blocks, false, 1);
        holder.Holders.Add(child);
        Assert.Equal(["fat"], holder.BandNames);

        // Pixel p = [1 + p, 2 + 2p, 3 + p]: centered [p, 2p, p], so the prediction is p.
        var raw = new RtFrame(new BandCount(3), new LineWidth(width), BandNames.FromIndex(3), blocks);
        for (int p = 0; p < width; p++)
        {
            raw[0, p] = 1 + p;
            raw[1, p] = 2 + 2 * p;
            raw[2, p] = 3 + p;
        }
        var stack = new RtFrameStack(null) { RawFrame = raw };
        // Both holders must add their frames to the stack before any block is applied.
        holder.PoolNewFrame(stack, raw, 0, blocks);
        child.PoolNewFrame(stack, raw, 0, blocks);
        for (int block = 0; block < blocks; block++)
        {
            // The block info is for thread 0, with ResetSaturated given the block's raw matrix
            // before the holder runs.
            var info = new BlockInfo(stack, 0, 0, block, 1);
            info.ResetSaturated(raw.GetMatrix(block));
            // Applying the parent for each block also runs its child holders, as the absorbance
            // check below shows.
            holder.Apply(stack, raw, info);
        }

        var result = holder.GetResultFrame(stack)!;
        // The centered pixel [p, 2p, p] gives p + 0.5 · 2p - p = p, so pixel p predicts p.
        Assert.Equal([0f, 1, 2, 3, 4], Enumerable.Range(0, width).Select(p => MathF.Round(result[0, p], 4)));
        // The child holder ran on the prediction: absorbance -log10(p), 0 staying 0.
        Assert.Equal([0f, 0, -0.30103f, -0.47712f, -0.60206f],
            Enumerable.Range(0, width).Select(p => MathF.Round(stack.AbsorbanceFrame![0, p], 5)));
        // Run alone on one spectrum, outside the tree, the holder gives the same prediction.
        var single = new PlsHolder(analyse, new BandCount(3), new LineWidth(1), 1);
        // [3, 6, 5] centered is [2, 4, 2], so the prediction is 2 + 0.5 · 4 - 2 = 2.
        var spectrum = new RtFrame(Matrix(3, 3, 6, 5), 1);
        Assert.Equal(2f, MathF.Round(single.ApplyAndReturnOutsideOfHolderHierarchy(spectrum)[0, 0], 4));
    }
}
