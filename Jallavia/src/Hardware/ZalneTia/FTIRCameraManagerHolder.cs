/*
 * Keeps one process-wide holder, created lazily under a shared lock by Instance, that owns a
 * single FTIRCameraManager. GetCameraManager creates the manager on first use. When it is passed a
 * settings file different from the last one recorded, it reads that file and runs camera detection
 * before returning the same manager. Dispose disposes the manager and clears the recorded file.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using zalnetia;
using NLog;
using Logger = NLog.Logger;

namespace Jallavia.Hardware.ZalneTia;

public class FTIRCameraManagerHolder : IDisposable
{
	private static FTIRCameraManagerHolder? _instance;
	private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
	private static readonly Lock Lock = new();
	

	private bool _disposed;
	private FTIRCameraManager? _cameraManager;
	/// <summary>
	/// Last settings file applied to the manager; null before the first load and after Dispose.
	/// </summary>
	private volatile string? _settingsFile;
	
	public FTIRCameraManager? GetCameraManager(string settingsFile)
	{
		if (_cameraManager is null)
		{
			using (Lock.EnterScope())
			{
				if (_cameraManager is null)
				{
					_cameraManager = new FTIRCameraManager();
				}
			}
		}
		
		// Lock-free fast path: the same file as last time needs no reload. The check is repeated
		// under the lock because another thread may be loading a file at that moment.
		if (settingsFile == _settingsFile)
		{
			return _cameraManager;
		}
		using (Lock.EnterScope())
		{
			if (settingsFile == _settingsFile)
			{
				return _cameraManager;
			}
			// The file name is recorded after reading and detection, even on failure, so a failed read or detection is not
			// retried for the same file.
			if (!_cameraManager.readCameraConfigFile(settingsFile))
			{
				Logger.Warn("Failed to read camera config file");
			}
			if(!_cameraManager.detectCameras())
			{
				Logger.Warn("Failed to detect cameras");
			}
			_settingsFile = settingsFile;
		}
		return _cameraManager;
	}

	private FTIRCameraManagerHolder()
	{
	}

	public static FTIRCameraManagerHolder Instance
	{
		get
		{
			using (Lock.EnterScope())
			{
				return _instance ??= new FTIRCameraManagerHolder();
			}
		}
	}

	public bool HasCameraManagerInstance()
	{
		return _cameraManager is not null;
	}
	
	public void Dispose()
	{
		if (_disposed)
		{
			return;
		}
		using (Lock.EnterScope())
		{
			if (_disposed)
			{
				return;
			}
			_disposed = true;
			_cameraManager?.Dispose();
			_cameraManager = null;
			_settingsFile = null;
		}
	}
	
}
