/*
 * Provides cooperative pause and cancel for a worker loop. Workers call CheckProcessState between
 * units of work: it blocks on the reset event while paused and then throws
 * OperationCanceledException if Cancel was called.
 */
using System.Threading;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
	public class ProcessingContext : IProcessingContext
	{
		readonly CancellationTokenSource _cancellationTokenSource;
		readonly ManualResetEvent _manualResetEvent;

		public ProcessingContext()
		{
			_cancellationTokenSource = new CancellationTokenSource();
			_manualResetEvent = new ManualResetEvent(false);
		}

		public void Pause()
		{
			if (IsPaused)
			{
				return;
			}

			// The event starts unsignalled, but waiting happens only when IsPaused is true, so an
			// unpaused worker never blocks.
			_manualResetEvent.Reset();
			IsPaused = true;
		}

		bool _wasSet;

		public void Resume()
		{
			if (!IsPaused)
			{
				return;
			}

			IsPaused = false;
			_wasSet = _manualResetEvent.Set();
		}

		public void Cancel()
		{
			_cancellationTokenSource.Cancel();
			if (IsPaused)
			{
				// Signalling here releases a worker that is blocked while paused, so it reaches
				// the cancellation check and throws instead of waiting forever.
				_manualResetEvent.Set();
			}
		}

		public void CheckProcessState()
		{
			if (IsPaused)
			{
				// This blocks until Resume or Cancel signals the event.
				_manualResetEvent.WaitOne();
			}

			_cancellationTokenSource.Token.ThrowIfCancellationRequested();
		}

		public CancellationToken Cancellation
		{
			get { return _cancellationTokenSource.Token; }
		}

		public bool IsPaused { get; set; }
	}
}
