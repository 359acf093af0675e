/*
 * Contract for a background job: start, stop, pre-check and completion polling.
 */
namespace CysaFen.SyncSide.Processors {
	public interface IProcessor {
		System.Threading.Tasks.Task StartAsync();
		void Stop();
		void VerifyStart();

		bool StillRunning { get; }
	}
}
