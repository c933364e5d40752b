/*
 * Runs a diagnostic picked by a comma-separated parameter. "MKL" times solving the same linear
 * system with the managed and then the native MKL provider of MathNet.Numerics. "PF" finds
 * Photonfocus cameras and runs one capture cycle on the first address found. Results go to the log
 * and the console.
 */
using MathNet.Numerics;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.InnoSpec;
using Jallavia.Hardware.PhotonFocus;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Jallavia.Breeze.Runtime.Util;

public static class TestBreezeProperties
{
	private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

	public static void TestBreeze(string parameter)
	{
		var arguments = parameter.Split(',');
		// Every branch returns, so only the first argument is ever handled: "MKL,PF" runs only the
		// MKL test, and an unknown first entry just logs a warning.
		for (var i = 0; i < arguments.Length; i++)
		{
			switch (arguments[i])
			{
				case "MKL":
					TestMkl();
					return;
				case "PF":
					TestPhotonFocus();
					return;
				default:
					Logger.Warn("No test specified:" + arguments[i]);
					return;
			}
		}
	}

	private static void TestMkl()
	{
		Logger.Info("Running native provider benchmarking test, exit after");
		// Single-threaded managed code gives the baseline. Then the same random 1000x1000 system
		// is solved again with native MKL, so the two timings can be compared.
		Control.UseSingleThread();
		Control.UseManaged();
		const int n = 1000;
		var A = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Random(n, n);
		var b = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Random(n);
		var timer = Stopwatch.StartNew();
		A.Solve(b);
		timer.Stop();
		Console.WriteLine("Managed: " + timer.Elapsed.TotalMilliseconds + "ms");
		Control.UseNativeMKL();
		timer.Restart();
		A.Solve(b);
		timer.Stop();
		Console.WriteLine("MKL: " + timer.Elapsed.TotalMilliseconds + "ms");

		Logger.Info("Exiting");
	}
	
	private static void TestPhotonFocus()
	{
		Logger.Info("Running Photonfocus integration test to verify connection to camera, exit after");
		Logger.Info("Make sure the camera is connected and available");
		// At least one address must be found, or ips[0] below throws.
		var ips = PhotonFocusLib.GetAvailableIps();
		foreach (var x in ips)
		{
			Logger.Info("Found camera at: " + x);
		}
		var args = new CommandArgs(new Dictionary<string, string>
		{
			{ "CameraType", " aaaa " + ips[0] },
			{ "TriggerSource", "Line0"},
			{ "TriggerActivation", "AnyEdge"},
			{ "TriggerMode", "false"}
		},null);
		// The using declaration disposes the camera when the method returns.
		using var photonFocus = new InnoSpecPhotonFocusCamera(null);
		
		Logger.Info("Initializing");
		// The camera is driven in this order: Initialize, PreCaptureFrames, CaptureFrame,
		// PostCaptureFrames.
		photonFocus.Initialize(args);
		Logger.Info("PreCaptureFrames");
		photonFocus.PreCaptureFrames();
		Logger.Info("CaptureFrame");
		photonFocus.CaptureFrame();
		Logger.Info("PostCaptureFrames");
		photonFocus.PostCaptureFrames();
		Logger.Info("Exiting");
	}
}
