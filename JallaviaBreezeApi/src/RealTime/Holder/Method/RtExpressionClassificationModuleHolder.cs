/*
 * Classifies each pixel by testing configured relations over its band values in order, with the
 * first relation that holds giving the class. The constructor resolves every relation's class
 * index and the band row behind each of its variables once, and construction fails with a
 * CodedException if a variable cannot be resolved. Each worker thread gets its own parsed copy of
 * all relations, because evaluation writes the pixel's values into the parser's nodes. ApplyLocal
 * pretreats the block in place, evaluates per column and writes the class into row 0 of the
 * result.
 */
using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Polynom;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method
{
    /// <summary>
    /// Classifies each pretreated pixel by relations over its bands ("B" + band name, as in
    /// expression parameters): modules "expression1".."expressionN" (count "expressions" in Base)
    /// each hold an "expression" and the "class" it yields; the first relation that holds gives
    /// the class, none gives the factor's not-included class (or 0).
    /// </summary>
    public class RtExpressionClassificationModuleHolder : RtClassificationModelModuleHolder
    {
        /// <summary>
        /// Class index per relation, in the same order as each thread's parsed relations, so entry
        /// e belongs to relation e.
        /// </summary>
        private readonly int[] _classes;

        /// <summary>
        /// A negative no-class index is clamped to 0, so an index of -1 becomes class 0.
        /// </summary>
        private readonly int _noClass;

        // One parser set per worker thread, since evaluating writes the band values into the nodes.
        private readonly ParsedExpression[][] _expressions;

        /// <summary>
        /// Nodes and Bands are parallel arrays: Bands[n] is the matrix row whose value is written
        /// into Nodes[n] before evaluation.
        /// </summary>
        private record ParsedExpression(RtPolynomParser Parser, RtPolyNode[] Nodes, int[] Bands);

        public RtExpressionClassificationModuleHolder(Analyse analyse, IList<IRtModule> pretreatments,
            RtModelParameters modelParameter, BandCount bandCount, LineWidth frameColumns, BandNames bandNames,
            int threads, int blocks, SegmentationList segmentations)
            : base(analyse, modelParameter, bandCount, frameColumns, bandNames, blocks, segmentations)
        {
            RtModelParameters.RtModel model = modelParameter.Model;
            // With the default of 0 there are no relations, and every pixel gets _noClass.
            int count = model.GetModule("Base").GetScalarInt("expressions", 0);
            // Modules are numbered from 1, so a count of 3 reads "expression1", "expression2" and
            // "expression3".
            var setups = Enumerable.Range(1, count).Select(i => model.GetModule("expression" + i)).ToList();
            _classes = setups.Select(s => analyse.CategoryFactor.GetClassIndex(s.GetString("class"))).ToArray();
            _noClass = System.Math.Max(analyse.CategoryFactor.GetNoClassIndex(), 0);
            // Builds one full parsed set per thread, so no two threads write into the same nodes.
            _expressions = Enumerable.Range(0, threads)
                .Select(_ => setups.Select(s => Parse(s.GetString("expression"), bandNames)).ToArray())
                .ToArray();

            RealtimeVariables.Add(new RtCategoryVariable(this, analyse.CategoryFactor));
            if (pretreatments != null)
                PreProcessingModules.AddRange(pretreatments);
        }

        private static ParsedExpression Parse(string expression, BandNames bandNames)
        {
            var parser = new RtPolynomParser(expression, []);
            // Only nodes marked Included receive a value per pixel.
            var nodes = parser.IdList.Where(n => n.Included).ToArray();
            // A variable such as "B700" is looked up as band name "700". A name of a single
            // character, or one not starting with 'B', gets -1.
            var bands = nodes.Select(n => n.Variable!.Length > 1 && n.Variable[0] == 'B'
                    ? bandNames.GetIndexByName(n.Variable[1..], true)
                    : -1)
                .ToArray();
            // Any -1 entry, whatever produced it, aborts construction and names the first such
            // variable.
            int unknown = System.Array.IndexOf(bands, -1);
            if (unknown >= 0)
                throw new CodedException(CodedMessage.ParameterError,
                    $"Unknown variable {nodes[unknown].Variable} in expression {expression}");
            return new ParsedExpression(parser, nodes, bands);
        }

        protected internal override sealed IList<string> CreateBandNamesFromVariableNames(Analyse analyse,
            RtModelParameters modelParameter)
        {
            return modelParameter.Models.Select(model => model.Name).ToList();
        }

        protected internal override sealed void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame,
            BlockInfo blockInfo)
        {
            int block = blockInfo.Block;
            var matrix = preProcessingFrame.GetMatrix(block);
            for (int i = 0; i < PreProcessingModules.Count; i++)
                PreProcessingModules[i].Apply(matrix, block);

            // This thread's own parser set, since filling Num mutates the nodes.
            ParsedExpression[] expressions = _expressions[blockInfo.Thread];
            var results = resultFrame.GetMatrix(block);
            for (int col = 0; col < matrix.Columns; col++)
            {
                // Stays the not-included class if no relation holds.
                int cls = _noClass;
                for (int e = 0; e < expressions.Length; e++)
                {
                    ParsedExpression expression = expressions[e];
                    // Loads this column's band values into the relation's variables before it is
                    // evaluated.
                    for (int n = 0; n < expression.Nodes.Length; n++)
                        expression.Nodes[n].Num = matrix[expression.Bands[n], col];
                    if (expression.Parser.EvaluateRelation())
                    {
                        // The first relation that holds wins, so module numbering sets priority.
                        // If both expression1 and expression2 hold, expression1's class is
                        // written.
                        cls = _classes[e];
                        break;
                    }
                }
                results[0, col] = cls;
            }
        }
    }
}
