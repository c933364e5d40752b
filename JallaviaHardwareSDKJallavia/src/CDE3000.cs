/*
 * Runs the same serial conveyor, but it multiplies speed by a gear factor computed once, clamps to
 * a higher ceiling and uses lower acceleration.
 */
using System.IO.Ports;
using NLog;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Motors;

namespace Jallavia.Hardware.Jallavia;

public class CDE3000 : CDA3000
{
    
    /// <summary>
    /// The base field is private, so the override below uses this separate ceiling.
    /// </summary>
    private readonly static int MaxFrequency = 30000;

    private readonly float gearFactor;

    public CDE3000()
    {
        double motorSpeed = 600.0; //RPM of the motor
        double pulleyDiameter = 80.0; //Pulley diameter in mm
        double lineSpeed = 81.5; //Mesured speed of the conveyor
        // The factor is 80 * 600 / (81.5 * π) ≈ 187.47, so a speed of 100 maps to a frequency of
        // 18747.
        this.gearFactor = (float)(1 / (lineSpeed * Math.PI) * pulleyDiameter * motorSpeed);
    }
    protected override int ConvertToFrequency(double speed)
    {
        int freq = (int)(speed * GetGearFactor());
        if (freq < 0)
        {
            freq = 0;
        }

        if (freq > MaxFrequency)
        {
            freq = MaxFrequency;
        }

        return freq;
    }

    protected override float GetGearFactor()
    {
        return this.gearFactor;
    }

    protected override double Acceleration => 60.0;
}
