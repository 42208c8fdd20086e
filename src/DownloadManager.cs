/*
 * Queues download jobs and runs a background thread that, every 500 ms, starts queued jobs while
 * fewer than MaxSimultaneousDownloads are in progress and drops jobs that have reached a terminal
 * status. Callers and that thread share the job list, and it is only touched under its own lock.
 * Shutdown signals the thread, which cancels every remaining job and empties the list before it
 * exits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using YouTubeDownloader.Properties;

namespace YouTubeDownloader
{
	public class DownloadManager
	{
		public DownloadManager()
		{
			_thread = new Thread(ManagerThreadProc);
			_thread.Start();
		}

		public DownloadJob CreateJob(string url, bool convertToMp3)
		{
			DownloadJob job = new DownloadJob();
			job.Url = url;
			job.ConvertToMp3 = convertToMp3;

			lock (_jobs)
			{
				_jobs.Add(job);
			}

			return job;
		}

		public void Shutdown()
		{
			_shutdownEvent.Set();
			// Join returns once the manager thread has cancelled the remaining jobs; the jobs' own
			// threads are not awaited.
			_thread.Join();
			_thread = null;
		}

		public bool AnyJobsInProgressOrQueued()
		{
			lock (_jobs)
			{
				return _jobs.Any((DownloadJob x) => { return x.IsProgressStatus || (x.Status == DownloadJobStatus.Queued); });
			}
		}

		#region Private

		private List<DownloadJob> _jobs = new List<DownloadJob>();
		private ManualResetEvent _shutdownEvent = new ManualResetEvent(false);
		private Thread _thread;

		private void ManagerThreadProc()
		{
			while (!_shutdownEvent.WaitOne(500))
			{
				lock (_jobs)
				{
					// Start jobs if we are not maxing out on download slots.
					int count = _jobs.Count((DownloadJob x) => { return x.IsProgressStatus; });
					int availableSlots = Settings.Default.MaxSimultaneousDownloads - count;

					List<DownloadJob> completedJobs = new List<DownloadJob>();

					foreach (DownloadJob job in _jobs)
					{
						if (job.Status == DownloadJobStatus.Queued)
						{
							if (availableSlots <= 0)
							{
								// Break also stops the scan, so terminal jobs later in the list
								// are collected on a later pass.
								break;
							}
							else
							{
								try
								{
									job.Start();
									--availableSlots;
								}
								catch (InvalidOperationException)
								{
								}
							}							
						}

						// Remove completed jobs from the list.
						if (job.IsTerminalStatus)
						{
							completedJobs.Add(job);
						}
					}

					// Removal happens after the loop because changing a List during foreach
					// throws.
					foreach (DownloadJob job in completedJobs)
					{
						_jobs.Remove(job);
					}
				}
			}

			lock (_jobs)
			{
				// Cancel all jobs. Each thread will just take it's time cancelling as it isn't necessary to wait for them.
				foreach (DownloadJob job in _jobs)
				{
					job.Cancel();
				}

				// No strong references left.
				_jobs.Clear();
			}
		}

		#endregion
	}
}
