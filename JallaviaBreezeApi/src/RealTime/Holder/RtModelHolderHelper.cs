/*
 * Builds real-time pre-treatment modules from a setup list and appends them to a list the caller
 * passes in, so any entries already in that list stay ahead of the new ones.
 */
using System.Collections.Generic;
using NLog;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;

namespace Jallavia.Breeze.Api.RealTime.Holder
{
    public class RtModelHolderHelper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Maps each setup name to a pre-treatment module, ignoring case, and appends them in setup
        /// order, which is the order they run.
        /// </summary>
        public static void AddModulesFromSetupList(RtModelParameters.RtModuleSetupList setupList, IList<IRtModule> modules, int blocks)
        {
            foreach (var setup in setupList)
            {
                // A null Name throws here, before any comparison; duplicate names add one module
                // per setup.
                var name = setup.Name;
                // Matching uses the current culture's case rules, and the first matching branch
                // wins, so each setup adds at most one module.
                if (name.Equals("snv", System.StringComparison.CurrentCultureIgnoreCase))
                {
                    // SNV and log modules take neither the setup nor the block count.
                    modules.Add(new SnvRtModule());
                }
                else if (name.Equals("center", System.StringComparison.CurrentCultureIgnoreCase))
                {
                    // Center, derivative and Savitzky-Golay modules receive the block count along
                    // with their setup.
                    modules.Add(new CenterRtModule(setup, blocks));
                }
                else if (name.Equals("uv", System.StringComparison.CurrentCultureIgnoreCase))
                {
                    // UV scaling and continuum removal take only their setup, without the block
                    // count.
                    modules.Add(new UvScaleRtModule(setup));
                }
                else if (name.Equals("derivative", System.StringComparison.CurrentCultureIgnoreCase))
                {
                    modules.Add(new DerivateRtModule(setup, blocks));
                }
                else if (name.Equals("savitzky-golay", System.StringComparison.CurrentCultureIgnoreCase))
                {
                    modules.Add(new SavitzkyGolayRtModule(setup, blocks));
                }
                else if (name.Equals("log", System.StringComparison.CurrentCultureIgnoreCase))
                {
                    modules.Add(new LogarithmRtModule());
                }
                else if (name.Equals("continuumremoval", System.StringComparison.CurrentCultureIgnoreCase))
                {
                    modules.Add(new ContinuumRemovalRtModule(setup));
                }
                else
                {
                    // Unknown names are only logged and skipped, so the remaining steps still
                    // apply.
                    Logger.Warn($"Cannot find pre-treatment module: {name}");
                }
            }
        }
    }
}
