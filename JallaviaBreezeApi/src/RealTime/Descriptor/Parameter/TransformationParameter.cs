/*
 * Turns the ';'-separated pretreatment text into runtime modules. It builds an in-memory "forward"
 * XML element with one "module" child per item, in text order, and hands it to
 * RtModelHolderHelper.AddModulesFromSetupList. Each item's name is lowercased, and any arguments
 * in its parentheses are parsed as invariant integers. Derivative with a gap and Savitzky-Golay
 * get extra scalar or vector children. Every other name carries only its name attribute.
 */
using System.Globalization;
using System.Xml;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.RealTime.Module;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter
{
    /// <summary>
    /// The pretreatments a function applies to its spectra before its model, as text separated by
    /// ';', run in that order: "snv", "log", "continuumremoval", "derivative" or "derivative(gap)",
    /// and "savitzky-golay(left,right,polynomial order,derivative order)", e.g.
    /// "savitzky-golay(3,3,2,1);snv".
    /// </summary>
    public class TransformationParameter : TextParameter
    {
        public TransformationParameter() : base("transformation", "Transformation", "",
            "Pretreatments in order, separated by ';'")
        {
        }

        public IList<IRtModule> Modules(int blocks)
        {
            var document = new XmlDocument();
            var forward = document.AppendChild(document.CreateElement("forward"))!;
            foreach (var item in Text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // For "derivative(5)" open is 10, name is "derivative" and args is [5]. An item
                // without '(' gets no arguments, and an argument that is not an integer makes
                // int.Parse throw.
                int open = item.IndexOf('(');
                string name = (open < 0 ? item : item[..open]).Trim().ToLowerInvariant();
                int[] args = open < 0 ? [] : item[(open + 1)..].TrimEnd(')')
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(a => int.Parse(a, CultureInfo.InvariantCulture)).ToArray();
                var module = (XmlElement)forward.AppendChild(document.CreateElement("module"))!;
                module.SetAttribute("name", name);
                // A derivative without arguments gets no gap scalar.
                if (name == "derivative" && args.Length > 0)
                {
                    Scalar(module, "gap", args[0]);
                }
                else if (name == "savitzky-golay")
                {
                    // Any other count of arguments, e.g. "savitzky-golay(3,3,2)", throws before a
                    // module is built.
                    if (args.Length != 4)
                    {
                        throw new FormatException($"Savitzky-Golay needs left, right, polynomial and derivative order: {item}");
                    }
                    Scalar(module, "left", args[0]);
                    Scalar(module, "right", args[1]);
                    var vector = (XmlElement)module.AppendChild(document.CreateElement("vector"))!;
                    vector.SetAttribute("name", "vector");
                    // The coefficients are precomputed from all four arguments and written
                    // space-separated in the round-trip format, so parsing the vector text gives
                    // back the same values.
                    vector.InnerText = string.Join(" ", SavitzkyGolayRtModule.CreateVector(args[0], args[1], args[2], args[3])
                        .Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
                }
            }

            var modules = new List<IRtModule>();
            // The setup list reads the forward element built above, and the resulting modules are
            // appended to the new list.
            RtModelHolderHelper.AddModulesFromSetupList(new RtModelParameters.RtModuleSetupList(forward), modules, blocks);
            return modules;
        }

        /// <summary>
        /// Adds a scalar element whose value attribute holds the integer in invariant form.
        /// </summary>
        private static void Scalar(XmlElement module, string name, int value)
        {
            var scalar = (XmlElement)module.AppendChild(module.OwnerDocument.CreateElement("scalar"))!;
            scalar.SetAttribute("name", name);
            scalar.SetAttribute("value", value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// A function whose model holder takes the pretreatments of its transformation parameter.
        /// </summary>
        public interface ITransformationParameter
        {
            IList<IRtModule> Modules(int blocks);
        }
    }
}
