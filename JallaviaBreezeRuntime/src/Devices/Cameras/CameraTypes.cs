/*
 * Keeps a fixed list of camera classes, held as Type objects rather than instances, drawn from the
 * hardware and runtime namespaces imported here; this file only defines the list and does not
 * create or use any of the cameras.
 */
using System;
using System.Collections.Immutable;
using Jallavia.Breeze.Runtime.ClientCamera;
using Jallavia.Breeze.Runtime.DataCamera;
using Jallavia.Breeze.Runtime.DeeTee;
using Jallavia.Breeze.Runtime.Haip;
using Jallavia.Breeze.Runtime.SimulatedCamera;
using Jallavia.Breeze.Runtime.TestSampleMover;
using Jallavia.Hardware.Basler;
using Jallavia.Hardware.Cubert;
using Jallavia.Hardware.ZalneTia;
using Jallavia.Hardware.IDS;
using Jallavia.Hardware.InnoSpec;
using Jallavia.Hardware.Jallavia;
using Jallavia.Hardware.Qtechnology;
using Jallavia.Hardware.Resonon;
using Jallavia.Hardware.Sony;
using Jallavia.Hardware.Dorvolor;
using Jallavia.Hardware.Teledyne;
using Jallavia.Hardware.Unispectral;

namespace Jallavia.Breeze.Runtime.Devices.Cameras;

public static class CameraTypes
{
    /// <summary>
    /// Built once from a collection expression into an ImmutableList, so the set cannot change at
    /// run time; adding or removing a camera type means editing these entries, and the list keeps
    /// them in the order written.
    /// </summary>
    public static readonly ImmutableList<Type> ProductionCameraTypes =
        [
            typeof(DorvolorCamera),
            typeof(InnoSpecCamera),
            typeof(ZalneTiaCamera),
            typeof(ZalneTiaTelopsCamera),
            typeof(ZalneTiaLineProfiler),
            typeof(SimulatorCamera),
            typeof(DorvolorJsonRpcCamera),
            typeof(BaslerCamera),
            typeof(DeeTeeCamera),
            typeof(RgbUsbCamera),
            typeof(UnispectralCamera),
            typeof(InnoSpecPhotonFocusCamera),
            typeof(ResononAlliedVisionCamera),
            typeof(ResononBaslerCamera),
            typeof(IDSCamera),
            typeof(TeledyneCamera),
            typeof(SonyCamera),
            typeof(CubertCamera),
            typeof(HaipCamera),
            typeof(QtechnologyCamera),
            typeof(CameraIndexSampleMover),
            typeof(DataServerCamera),
        ];
}
