/*
 * Reports progress by sending runtime events through the given Runtime, and keeps a cancellation
 * source that Abort and IsAborted share. IncStep adds steps to a pending total and sends it only
 * once 200 ms have passed since the stopwatch was last restarted. Finished sends whatever is still
 * pending before the completion event. SetMaximumAndReset swaps in a fresh cancellation source,
 * which clears an earlier abort.
 */
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Runtime.RemoteAccess;
using Jallavia.Hardware.Device.Util;
using System.Diagnostics;
using System.Threading;

namespace Jallavia.Breeze.Runtime.Util
{
	public class EventBreezeProgress : IBreezeProgress
	{
		private readonly Stopwatch _stopWatch;
		private int _delta;
		private CancellationTokenSource _cts;
		private string infoText;
		private Runtime _runtime;

		public EventBreezeProgress(Runtime runtime)
		{
			_runtime = runtime;
			_stopWatch = Stopwatch.StartNew();
			_cts = new CancellationTokenSource();
		}

		#region IBreezeProgress implementation

		public string InfoText
		{
			get => infoText;
            set
			{
				// The assignment inside the call stores the new text before it is sent, so the
				// getter returns what was sent last.
				_runtime.SendEvent(new RuntimeEvent(CodedMessage.ProgressInfoText.Name, infoText = value,
					CodedMessage.ProgressInfoText.Code));
			}
		}

		public void Abort()
		{
			_cts.Cancel(false);
		}

		public void SetMaximumAndReset(int maximum)
		{
			// Disposing and replacing the source clears any earlier Abort; a Token read before
			// this call belongs to the disposed source and will not see later aborts.
			_cts.Dispose();
			_cts = new CancellationTokenSource();
			_runtime.SendEvent(new RuntimeEvent(CodedMessage.ProgressSetMaximumAndReset.Name, maximum.ToString(),
				CodedMessage.ProgressSetMaximumAndReset.Code));
			_stopWatch.Restart();
		}

		public void IncStep(int step = 1)
		{
			_delta += step;
			// Steps are batched. For example, three IncStep calls 50 ms apart after a restart only
			// add up to 3, and the first call made at 200 ms or later sends that total.
			if (_stopWatch.ElapsedMilliseconds < 200)
			{
				return;
			}

			SendDelta();
			_stopWatch.Restart();
		}

		private void SendDelta()
		{
			// A zero or negative total is neither sent nor reset.
			if (_delta <= 0)
			{
				return;
			}

			_runtime.SendEvent(new RuntimeEvent(CodedMessage.ProgressIncStep.Name, _delta.ToString(),
				CodedMessage.ProgressIncStep.Code));
			_delta = 0;
		}

		public void IncStepGroup()
		{
			_runtime.SendEvent(new RuntimeEvent(CodedMessage.ProgressIncStepGroup));
			_stopWatch.Restart();
		}

		public void SetGroupMaximumAndReset(int maximum)
		{
			_runtime.SendEvent(new RuntimeEvent(CodedMessage.ProgressSetMaximumAndResetGroup.Name, maximum.ToString(),
				CodedMessage.ProgressSetMaximumAndResetGroup.Code));
			_stopWatch.Restart();
		}

		public void Finished()
		{
			SendDelta();
			_runtime.SendEvent(new RuntimeEvent(CodedMessage.ProgressComplete));
		}

		public void GroupFinished()
		{
		}

		public bool IsAborted()
		{
			return _cts.IsCancellationRequested;
		}

		public void SetIndeterminate(bool indeterminate)
		{
			_runtime.SendEvent(new RuntimeEvent(CodedMessage.ProgressIndeterminate));
		}

		public CancellationToken Token => _cts.Token;
	}

	#endregion
}
