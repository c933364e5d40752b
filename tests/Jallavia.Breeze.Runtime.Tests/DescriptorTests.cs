/*
 * Unit tests for descriptor results, function parameters, the band expression parser, the Python
 * script helper and the PCA wrapper. Each test builds its objects from in-memory XML or small
 * arrays. Function wraps inner XML in a function element, so parameters and descriptor values are
 * written into and parsed from the same kind of element a workflow holds. No state is shared
 * between tests.
 */
using System.Xml;
using Jallavia.Breeze.Api.RealTime.Descriptor;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Polynom;

namespace Jallavia.Breeze.Runtime.Tests;

public class DescriptorTests
{
    /// <summary>
    /// Each call returns the root of a fresh document, so elements never share nodes. An empty
    /// string gives a bare function element to save into.
    /// </summary>
    private static XmlElement Function(string innerXml)
    {
        var document = new XmlDocument();
        document.LoadXml("<function type=\"Function\">" + innerXml + "</function>");
        return document.DocumentElement!;
    }

    [Fact]
    public void DescriptorValuesAreWrittenAndReadBackAndMissingOnesReadNaN()
    {
        // Both keys are plain strings set through the indexer; "4" is handled like "d1".
        var holder = new DescriptorHolder { ["d1"] = 0.25f, ["4"] = 1200f };
        var element = Function("");
        holder.WriteResults(element);

        var read = new DescriptorHolder();
        // A new holder parses the element the first one wrote, so this checks that WriteResults
        // and ParseResults agree on the format. A key never written, d2, reads NaN instead of
        // throwing.
        read.ParseResults(element);

        Assert.Equal(0.25f, read["d1"]);
        Assert.Equal(1200f, read["4"]);
        Assert.True(float.IsNaN(read["d2"]));
        read.Clear();
        Assert.True(read.Empty);
    }

    [Fact]
    public void ParametersAreReadFromWorkflowXmlAndSavedBack()
    {
        // The weight text carries surrounding spaces, which must be trimmed: Values comes out as
        // 2, 5, 10 and the saved text is "2;5;10".
        var function = Function("<param name=\"min\">-1.5</param><param name=\"weight\"> 2;5;10 </param><param name=\"grid\">4x2</param><param name=\"summary\">average</param>");
        var min = new NumberParameter("min", 0);
        var weight = new TextParameter("weight", "1");
        var grid = new TextParameter("grid", "3x3");
        var summary = new SummaryParameter();
        FunctionParameter[] parameters = [min, weight, grid, summary];
        foreach (var parameter in parameters)
        {
            // Each parameter is found by its own Name through XPath; the null-forgiving operator
            // relies on every name having a param element.
            parameter.Parse(function.SelectSingleNode($"param[@name='{parameter.Name}']")!);
        }

        Assert.Equal(-1.5, min.GetValue());
        // Worked: -1.5 gives -1, so the conversion truncates toward zero. Rounding or flooring
        // would give -2.
        Assert.Equal(-1, min.GetValueInt());
        Assert.Equal([2f, 5f, 10f], weight.Values);
        Assert.Equal([4, 2], grid.GridInt());
        Assert.Same(SummaryParameter.Summary.Average, summary.Op);

        var saved = Function("");
        foreach (var parameter in parameters)
        {
            parameter.Save(saved);
        }
        // A fresh parameter with default 0 shows that the -1.5 comes from the saved element, not
        // from min's state.
        var reread = new NumberParameter("min", 0);
        reread.Parse(saved.SelectSingleNode("param[@name='min']")!);
        Assert.Equal(-1.5, reread.GetValue());
        Assert.Equal("2;5;10", saved.SelectSingleNode("param[@name='weight']")!.InnerText);
        Assert.Equal("average", saved.SelectSingleNode("param[@name='summary']")!.InnerText);
    }

    [Fact]
    public void ExampleIndexExpressionEvaluatesOverItsBandVariables()
    {
        RtPolyNode b800 = new("B800"), b650 = new("B650");
        // Names are matched without regard to case: b800 and B800 both bind to the node named
        // B800.
        var parser = new RtPolynomParser("(b800 - B650) / (B800 + b650)", [b800, b650]);

        b800.Num = 0.6f;
        b650.Num = 0.2f;

        // Worked: (0.6 - 0.2) / (0.6 + 0.2) = 0.4 / 0.8 = 0.5, compared to five decimal places.
        Assert.Equal((0.6f - 0.2f) / (0.6f + 0.2f), parser.Evaluate(), 5);
        // Every node the expression refers to is marked Included.
        Assert.True(b800.Included && b650.Included);

        // exp is defined at and below zero too.
        Assert.Equal(1 + MathF.Exp(-0.4f), new RtPolynomParser("exp(B650 - B650) + exp(B650 - B800)", [b800, b650]).Evaluate(), 5);
    }

    [Fact]
    public void PythonScriptResultIsItsPrintedListAndAFailingScriptThrows()
    {
        // GetTempFileName creates an empty file, which the script text overwrites; finally deletes
        // it whether or not the asserts pass.
        var script = Path.GetTempFileName();
        try
        {
            // The script reads semicolon-separated floats from the file named by its first
            // argument. It exits with 1 on a negative first value and otherwise prints the doubled
            // list.
            File.WriteAllText(script, "import sys\nv = [float(x) for x in open(sys.argv[1]).read().split(';')]\nif v[0] < 0: sys.exit(1)\nprint([x * 2 for x in v])\n");
            // Worked: 1 and 2.5 doubled print as [2.0, 5.0], which is parsed back to 2 and 5.
            Assert.Equal([2f, 5f], PythonHelper.ExecutePythonScript("", script, [1f, 2.5f]));
            // The script's nonzero exit surfaces as ExternalException.
            Assert.Throws<System.Runtime.InteropServices.ExternalException>(() => PythonHelper.ExecutePythonScript("", script, [-1f]));
        }
        finally
        {
            File.Delete(script);
        }
    }

    [Fact]
    public void PcaExplainedVarianceIsEachEigenvaluesShare()
    {
        // Two uncorrelated centred bands whose sums of squares are 8 and 2.
        var pca = new BreezePca(MathNet.Numerics.LinearAlgebra.Matrix<float>.Build.DenseOfArray(
            new float[,] { { 2, 0 }, { -2, 0 }, { 0, 1 }, { 0, -1 } }));

        // Worked: the band sums of squares are 4 + 4 = 8 and 1 + 1 = 2, so the shares are 8 / 10 =
        // 0.8 and 2 / 10 = 0.2. The ratio is the same whichever divisor the covariance uses.
        Assert.Equal(0.8f, pca.ExplainedVariance[0], 5);
        Assert.Equal(0.2f, pca.ExplainedVariance[1], 5);
    }
}
