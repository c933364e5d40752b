/*
 * Times numbered code sections through shared static slots: Start stores a start tick for an id,
 * then Stop stores the end tick and prints the gap in milliseconds when it exceeds the threshold.
 */
using System;
using Device = Jallavia.Hardware.Device;

namespace Jallavia.Breeze.Api.Util.Performance
{
    /// <summary>
    /// Reports time spans between Start and Stop that exceed a threshold
    /// </summary>
    public class SpikeDetection
    {
        private static readonly long[][] StartStop = RectangularArrays.ReturnRectangularLongArray(10,2);
        private static readonly long Threshold = 100000; // 10 ms

        public static void Start(int id)
        {
            StartStop[id][0] = Device.Diagnostic.PrecisionTime.UtcTicks;
        }

        public static void Stop(int id)
        {
            StartStop[id][1] = Device.Diagnostic.PrecisionTime.UtcTicks;
            var time = StartStop[id][1] - StartStop[id][0];
            if (time > Threshold)
            {
                // Ticks divided by 10000 give milliseconds, so a 150000-tick gap prints 15 ms.
                Console.WriteLine($"Spike detected at id {id} with length of {time/10000d} ms");
            }

        }
    }
}
