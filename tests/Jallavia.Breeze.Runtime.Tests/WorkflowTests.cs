/*
 * Tests workflow files in a temporary directory that is deleted on dispose. The example index
 * workflow from the runtime's workspace is copied in, saved back and read again, and its analyse,
 * property factor, descriptor tree and band compatibility are checked. A cache built over the
 * directory next to malformed files must list only the example and reject an id from a skipped
 * file.
 */
using System.Runtime.CompilerServices;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Runtime.Workspace;

namespace Jallavia.Breeze.Runtime.Tests;

public class WorkflowTests : IDisposable
{
    private readonly string _runtime = Directory.CreateTempSubdirectory("breeze-wf").FullName;

    public void Dispose() => Directory.Delete(_runtime, true);

    /// <summary>
    /// CallerFilePath is filled in with this source file's path where the call is compiled, so the
    /// example is found relative to the test sources, two levels up in the JallaviaBreezeRuntime
    /// workspace, and not relative to the working directory.
    /// </summary>
    private static string ExampleWorkflow([CallerFilePath] string source = "") =>
        Path.Combine(Path.GetDirectoryName(source)!, "..", "..", "JallaviaBreezeRuntime", "workspace", "Data", "Runtime", "ExampleIndex.xml");

    private string Copy(string name)
    {
        var file = Path.Combine(_runtime, name);
        // File.Copy without overwrite throws if the target exists, so each name can be copied only
        // once per test.
        File.Copy(ExampleWorkflow(), file);
        return file;
    }

    private static BandNames Bands(string wavelengths) => BandNames.FromSemiColonSeparatedWavelengthList(wavelengths);

    [Fact]
    public void ExampleWorkflowIsWrittenBackWithTheSameMeaning()
    {
        var file = Copy("example.xml");
        // Saving before reading again means the checks below hold for the written-back file, not
        // just the shipped one.
        new RtWorkflow(file).Save();

        var workflow = new RtWorkflow(file, 640);

        Assert.Equal("5f0c2a7e9b3d4c1e8a6f2b0d9e7c4a13", workflow.EntryData.Uid);
        Assert.Equal("Example index", workflow.Name);
        Assert.Equal(RtWorkflow.ReferenceConvertTo.Reflectance, workflow.ConvertTo);
        var analyse = Assert.Single(workflow.AnalyseList.List);
        Assert.Equal(("a1", "Index", Analyse.ModelMethod.ModelMethodEnum.QuantificationExpression), (analyse.Uid, analyse.Name, analyse.Method.Value));
        Assert.Equal(Analyse.ModelType.Quantification, analyse.Method.Type);
        var property = Assert.Single(analyse.PropertyFactors);
        Assert.Equal(("p1", -1f, 1f), (property.Uid, property.Min, property.Max));
        // The variable name joins the analyse uid and the property uid: "a1" and "p1" give
        // "a1_p1".
        Assert.Equal(["a1_p1"], analyse.PropertyFactors.GetVariableNames(analyse));

        // The tree: the expression descriptor under the root, with its parameters.
        var descriptor = workflow.AnalyseTree.GetNodeById("d1");
        Assert.Same(workflow.AnalyseTree.Root, descriptor.Parent);
        Assert.Equal("a1", descriptor.Function.GetParameterByName("analyse").ValueStr);
        Assert.Equal("1", descriptor.Function.GetParameterByName("max").ValueStr);

        // The model keeps the bands it was made for: the example camera's sixteen bands pass, others fail.
        var bands = "500;530;560;590;620;650;680;710;740;770;800;830;860;890;920;950";
        analyse.ModelParameters.AssertCompatible(analyse, new BandCount(16), Bands(bands));
        // A count of 15 fails even when no band names are given.
        Assert.Throws<CodedException>(() => analyse.ModelParameters.AssertCompatible(analyse, new BandCount(15), null));
        // Replacing 800 with 810 keeps sixteen bands, but one wavelength now differs, and that
        // alone fails.
        Assert.Throws<CodedException>(() => analyse.ModelParameters.AssertCompatible(analyse, new BandCount(16), Bands(bands.Replace("800", "810"))));
    }

    [Fact]
    public void BadWorkflowFilesAreSkippedAndUnknownIdsRejected()
    {
        Copy("example.xml");
        // These three files have no workflow root, no id, and an unknown model method; the cache
        // skips each one instead of failing.
        File.WriteAllText(Path.Combine(_runtime, "noroot.xml"), "<root id=\"x\"/>");
        File.WriteAllText(Path.Combine(_runtime, "noid.xml"), "<workflow name=\"n\"/>");
        File.WriteAllText(Path.Combine(_runtime, "badmethod.xml"),
            "<workflow id=\"m\"><analyses><analyse id=\"a\" method=\"Guess\"/></analyses></workflow>");

        var cache = new WorkflowCache(_runtime);

        var workflow = Assert.Single(cache.GetWorkflows(false));
        Assert.Same(workflow, cache.GetWorkflow("5f0c2a7e9b3d4c1e8a6f2b0d9e7c4a13"));
        // "m" is the id of the file skipped for its bad method, so it is unknown to the cache.
        Assert.Throws<CodedException>(() => cache.GetWorkflow("m"));
        Assert.Throws<CodedException>(() => RtWorkflow.ParseConvertTo("Transmission"));
        // The parse ignores case: "absorbance" gives Absorbance, while "Transmission" is no known
        // conversion and throws.
        Assert.Equal(RtWorkflow.ReferenceConvertTo.Absorbance, RtWorkflow.ParseConvertTo("absorbance"));
    }
}
