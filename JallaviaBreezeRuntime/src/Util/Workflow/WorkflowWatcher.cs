/*
 * Watches the top-level XML files of one folder and sends a WorkflowListChanged event through a
 * callback when a file is changed, created, deleted or renamed. SetActionForChangeEvent must be
 * called before StartWatch, which throws otherwise. An empty or null path makes StartWatch return
 * without watching. Events that fall within the same clock second as the last one sent are
 * dropped. CleanUp disposes the watcher.
 */
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Runtime.RemoteAccess;
using System;
using System.IO;

namespace Jallavia.Breeze.Runtime.Util.Workflow;

public class WorkflowWatcher
{
	private readonly string _pathToWatch;
	private FileSystemWatcher _watcher;
	private Action<RuntimeEvent> _sendEvent;
	private DateTime _lastRead;

	public WorkflowWatcher(string pathToWatch)
	{
		_pathToWatch = pathToWatch;
	}

	public void CleanUp()
	{
		_watcher?.Dispose();
	}

	private void StartWatching(FileSystemEventHandler onChangeCreateDelete, RenamedEventHandler onRenamed)
	{
		if (string.IsNullOrEmpty(_pathToWatch))
		{
			return;
		}

		_watcher = new FileSystemWatcher
		{
			Path = _pathToWatch,
			NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.LastAccess,
			Filter = "*.xml",
			IncludeSubdirectories = false
		};
		_watcher.Changed += onChangeCreateDelete;
		_watcher.Created += onChangeCreateDelete;
		_watcher.Deleted += onChangeCreateDelete;
		_watcher.Renamed += onRenamed;
		_watcher.EnableRaisingEvents = true;
	}

	internal void StartWatch()
	{
		if (_sendEvent == null)
		{
			throw new Exception("Please set an action for change event before starting.");
		}

		// One handler serves both delegate types, because RenamedEventArgs derives from
		// FileSystemEventArgs.
		StartWatching(SendEventOnChange, SendEventOnChange);
	}

	internal void SetActionForChangeEvent(Action<RuntimeEvent> sendEvent)
	{
		_sendEvent = sendEvent;
	}

	private void SendEventOnChange(object sender, FileSystemEventArgs e)
	{
		// Events run on watcher threads. For a deleted file the write time would come back as a fixed
		// placeholder value, so the current time is used instead.
		var lastWriteTime = e.ChangeType == WatcherChangeTypes.Deleted ? DateTime.Now : File.GetLastWriteTime(e.FullPath);
		if (!HasSentWorkflowListChangedInASecond(lastWriteTime))
		{
			_sendEvent.Invoke(new RuntimeEvent(CodedMessage.WorkflowListChanged));
			// _lastRead starts as the default DateTime, so the first change is always sent.
			_lastRead = lastWriteTime;
		}
	}

	/// <summary>
	/// Compares the two times down to the whole second, not by elapsed time. For example,
	/// 10:15:30.2 and 10:15:30.9 match, so the second event is dropped, while 10:15:30.9 and
	/// 10:15:31.1 differ, so that event is sent even though only 0.2 s passed.
	/// </summary>
	private bool HasSentWorkflowListChangedInASecond(DateTime lastWriteTime)
	{
		return lastWriteTime.Date.Equals(_lastRead.Date) &&
		       lastWriteTime.Hour.Equals(_lastRead.Hour) &&
		       lastWriteTime.Minute.Equals(_lastRead.Minute) &&
		       lastWriteTime.Second.Equals(_lastRead.Second);
	}
}
