/*
 * Thrown when no translation stage is found during stage detection.
 */
using System;

namespace Jallavia.HardwareSDK.ZalneTia
{
    public class StageNotFoundException : Exception
    {
        public StageNotFoundException(string msg) : base(msg)
        { }
    }
}
