using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Reflection;
using SmallApps.Common;
using YouTubeDownloader.Properties;
using System.ComponentModel;

namespace YouTubeDownloader
{
	/// <summary>
	/// One queued link that moves through Queued, Started, Preparing, Downloading and optionally
	/// Converting, then ends Finished, Failed or Cancelled. The work runs on its own thread,
	/// created by Start.
	/// </summary>
	public class DownloadJob
	{
		public string Url { get; set; }
		public bool ConvertToMp3 { get; set; }

		public string Title
		{
			get
			{
				// Until the page has been read, the link itself is shown as the title.
				if (_title == null)
				{
					return Url;
				}
				else
				{
					return _title;
				}
			}
			private set
			{
				_title = value;
				OnJobUpdated();
			}
		}

		public int Progress
		{
			get
			{
				return _progress;
			}
			private set
			{
				_progress = value;
				OnJobUpdated();
			}
		}

		public DownloadJobStatus Status
		{
			get
			{
				// This flag is cached because the cancelevent's state could change during these checks which could lead to strange results.
				bool cancelEventSignalled = _cancelEvent.WaitOne(0);
				if (cancelEventSignalled)
				{
					// While cancel is signalled but the worker hasn't reached Cancelled, report
					// Cancelling whatever the phase field says, so callers see the request at
					// once.
					if (_status == DownloadJobStatus.Cancelled)
					{
						return _status;
					}
					else
					{
						return DownloadJobStatus.Cancelling;
					}					
				}
				else
				{
					return _status;
				}
			}
			private set
			{
				_status = value;
				OnJobUpdated();
			}
		}

		public string StatusDetails
		{
			get
			{
				return _statusDetails;
			}
			private set
			{
				_statusDetails = value;
				OnJobUpdated();
			}
		}

		/// <summary>
		/// This counts toward the manager's download slots. Cancelling is included, so a job still
		/// winding down keeps its slot.
		/// </summary>
		public bool IsProgressStatus
		{
			get
			{
				return
					Status == DownloadJobStatus.Started ||
					Status == DownloadJobStatus.Preparing ||
					Status == DownloadJobStatus.Downloading ||
					Status == DownloadJobStatus.Converting ||
					Status == DownloadJobStatus.Cancelling;
			}
		}

		public bool IsTerminalStatus
		{
			get
			{
				return
					Status == DownloadJobStatus.Finished ||
					Status == DownloadJobStatus.Failed ||
					Status == DownloadJobStatus.Cancelled;
			}
		}

		public event EventHandler JobUpdated;

		private ManualResetEvent _downloadCompleted = new ManualResetEvent(false);
		private ManualResetEvent _cancelEvent = new ManualResetEvent(false);
		private object _startCancelSyncRoot = new object();

		public DownloadJob()
		{
			Status = DownloadJobStatus.Queued;
		}

		/// <summary>
		/// Throws InvalidOperationException unless Queued, so a job starts only once. The lock
		/// keeps Cancel from slipping between the check and the thread start.
		/// </summary>
		public void Start()
		{
			lock (_startCancelSyncRoot)
			{
				// Make sure we are in the correct state first.
				if (Status != DownloadJobStatus.Queued)
				{
					throw new InvalidOperationException("Invalid job status");
				}
				Status = DownloadJobStatus.Started;

				_thread = new Thread(JobThreadProc);
				_thread.Start();
			}
		}

		public void Cancel()
		{
			lock (_startCancelSyncRoot)
			{
				if (!IsTerminalStatus)
				{
					// It's a bit of a simplification to consider the cancellation finished before the other thread has reacted any.
					// But, this approach works for the current application.
					if (Status == DownloadJobStatus.Queued)
					{
						// A queued job has no thread yet, so nothing else would ever move it to
						// Cancelled.
						Status = DownloadJobStatus.Cancelled;
					}
					else
					{
						Status = DownloadJobStatus.Cancelling;
					}

					// The worker polls this event. Once it is set, Status reads Cancelling until
					// the worker stores Cancelled.
					_cancelEvent.Set();
				}
			}
		}

		#region Private
		/// <summary>
		/// Static so that concurrent jobs writing to the same folder probe names one at a time.
		/// </summary>
		private static Object _uniqueFilePathSyncRoot = new Object();

		/// <summary>
		/// Returns the first free name among "name.ext", "name (1).ext" up to "name (9999).ext";
		/// e.g. with "Clip.mp4" present it yields "Clip (1).mp4". The name is reserved by creating
		/// the file empty inside the lock; the download or ffmpeg then overwrites it.
		/// </summary>
		private string GetUniqueFilePath(string directoryPath, string fileName, string extension)
		{
			lock (_uniqueFilePathSyncRoot)
			{
				for (int index = 0; index < 10000; ++index)
				{
					string candidateFileName;
					if (index == 0)
					{
						candidateFileName = fileName;
					}
					else
					{
						candidateFileName = string.Format("{0} ({1})", fileName, index);
					}

					string path = Path.Combine(directoryPath, candidateFileName + "." + extension);
					if (!File.Exists(path))
					{
						File.Create(path).Dispose();
						return path;
					}
				}
			}
			
			// Reached only when all 10000 candidates exist.
			throw new ApplicationException("Invalid path");
		}

		private void TryToDelete(string filePath)
		{
			try
			{
				File.Delete(filePath);
			}
			catch // Likely when the file doesn't exist; not much we can do about it.
			{
			}
		}

		private YouTubeDownloader.YouTubeVideo FindVideo(List<YouTubeVideo> videos, YouTubeQuality quality)
		{
			return videos.Find(p => p.Equals(quality));
		}

		/// <summary>
		/// Returns an index into formatOrder, or -1. When matching by audio, the first entry with
		/// the same bitrate is taken.
		/// </summary>
		private int FindPreferredQuality(YouTubeQuality preferredQuality, List<YouTubeQuality> formatOrder, bool byVideoFormat)
		{
			if (byVideoFormat)
			{
				return formatOrder.FindIndex(p => p.Equals(preferredQuality));
			}
			else
			{
				return formatOrder.FindIndex(p => p.AudioBitrate == preferredQuality.AudioBitrate);
			}
		}

		/// <summary>
		/// Searches every entry after the preferred position in order, then the entries before it,
		/// nearest first. With keepVideoFormat only candidates in the preferred format qualify.
		/// Returns null if none match.
		/// </summary>
		private YouTubeVideo FindNearestFormat(YouTubeQuality preferredQuality, List<YouTubeVideo> videos, List<YouTubeQuality> formatOrder, bool keepVideoFormat)
		{
			// Start by placing the preferred quality in the order of formats.
			int preferredIndex = FindPreferredQuality(preferredQuality, formatOrder, keepVideoFormat);
			if (preferredIndex == -1)
			{
				return null;
			}

			// Have to search after the preferred position first.
			for (int index = preferredIndex + 1; index < formatOrder.Count; ++index)
			{
				YouTubeQuality quality = formatOrder[index];

				YouTubeVideo video = FindVideo(videos, quality);
				if (video != null)
				{
					if (!keepVideoFormat || video.Format == preferredQuality.Format)
					{
						return video;
					}
				}
			}

			// Now look at everything that's behind the preferred.
			for (int index = preferredIndex - 1; index >= 0; --index)
			{
				YouTubeQuality quality = formatOrder[index];

				YouTubeVideo video = FindVideo(videos, quality);
				if (video != null)
				{
					if (!keepVideoFormat || video.Format == preferredQuality.Format)
					{
						return video;
					}
				}
			}

			// Nothing (usable) found!
			return null;
		}

		Thread _thread;

		private void JobThreadProc()
		{
			try
			{
				List<YouTubeVideo> videos = null;
				YouTubeVideo downloadVideo = null;
				string destinationFilePath = string.Empty;

				// Each phase runs only if the previous one left the expected status, so a cancel
				// or failure makes Status differ and skips the later phases.
				if (Status == DownloadJobStatus.Started)
				{
					Status = DownloadJobStatus.Preparing;

					try
					{
						videos = YouTubeInterface.GetVideos(Url);
						// An empty list would break videos[0] below, so it counts as a failure.
						if (videos.Count == 0)
						{
							throw new ApplicationException("Invalid response from youtube");
						}

						Title = videos[0].VideoTitle;
					}
					catch (Exception)
					{
						Status = DownloadJobStatus.Failed;
					}
				}

				// Download phase

				if (Status == DownloadJobStatus.Preparing)
				{
					Status = DownloadJobStatus.Downloading;

					YouTubeQuality preferredQuality = new YouTubeQuality(
						Settings.Default.VideoFormat,
						Settings.Default.VideoResolution,
						Settings.Default.AudioBitrate);

					// Find (ideally the exact) selected video.
					foreach (YouTubeVideo video in videos)
					{
						if (video.Equals(preferredQuality))
						{
							downloadVideo = video;
							break;
						}
					}

					// If no video was found, find a suitable alternative anyway.
					if (downloadVideo == null)
					{
						if (ConvertToMp3)
						{
							downloadVideo = FindNearestFormat(preferredQuality, videos, YouTubeInterface.AudioFormatOrder, false);
						}
						else
						{
							downloadVideo = FindNearestFormat(preferredQuality, videos, YouTubeInterface.VideoFormatOrder, true);
						}
					}

					// If everything would fail, settle for any video.
					if (downloadVideo == null)
					{
						// The list is non-empty here, as checked in the preparing phase.
						downloadVideo = videos[0];
					}

					string url = downloadVideo.DownloadUrl;
					destinationFilePath = GetUniqueFilePath(
						Settings.Default.DestinationDirectory,
						Helpers.GetValidFileName(downloadVideo.VideoTitle),
						downloadVideo.Format);

					WebClient wc = new WebClient();
					wc.DownloadFileCompleted += OnWebClientDownloadFileCompleted;
					wc.DownloadProgressChanged += OnWebClientDownloadProgressChanged;
					// Start the stall clock now, else the first check would compare against an
					// unset or old time.
					_lastDownloadProgress = DateTime.Now;
					wc.DownloadFileAsync(new Uri(url), destinationFilePath);

					WaitHandle[] waitHandles = new WaitHandle[] { _downloadCompleted, _cancelEvent };
					int handle;
					bool timeIsUp;
					bool downloadFinished = false;
					do
					{
						// Wait for the download to be completed, or for the user to cancel it.
						handle = WaitHandle.WaitAny(waitHandles, 100);

						// A download with no progress event for over 30 seconds is given up as
						// failed.
						timeIsUp = (DateTime.Now.Subtract(_lastDownloadProgress).TotalSeconds) > 30;

						if (handle == 0) // _downloadCompleted event
						{
							downloadFinished = true;
							if (_downloadError)
							{
								Status = DownloadJobStatus.Failed;
								TryToDelete(destinationFilePath);
							}
							else
							{
								if (ConvertToMp3)
								{
									Status = DownloadJobStatus.Converting;
								}
								else
								{
									Status = DownloadJobStatus.Finished;
								}
							}
							break;
						}
						else if (timeIsUp)
						{
							Status = DownloadJobStatus.Failed;
						}
					} while (handle != 1 && !timeIsUp); // _cancelEvent event

					// Covers both cancel and timeout. The short sleep gives the client time to let
					// go of the partial file before it is deleted.
					if (!downloadFinished)
					{
						wc.CancelAsync();
						Thread.Sleep(100);
						TryToDelete(destinationFilePath);
					}
				}

				// Convert phase
				if (Status == DownloadJobStatus.Converting)
				{
					// ffmpeg.exe is expected in the same folder as the program's executable.
					string ffmpegFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "ffmpeg.exe");
					string outputMp3FilePath = GetUniqueFilePath(
						Settings.Default.DestinationDirectory,
						Helpers.GetValidFileName(downloadVideo.VideoTitle),
						"mp3");

					Process p = new Process();
					// Paths are quoted so spaces survive; Mp3BitRate is taken as kbit/s through
					// the "k" suffix. "-y" overwrites the empty file that reserved the output name.
					p.StartInfo = new ProcessStartInfo(
						ffmpegFilePath,
						"-y -i \"" + destinationFilePath + "\" " +
						"-ab " + Settings.Default.Mp3BitRate + "k " +
						"\"" + outputMp3FilePath + "\"");

					p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
					p.Start();

					// Wait until done or things are cancelled.
					while (!p.WaitForExit(100))
					{
						if (Status == DownloadJobStatus.Cancelling)
						{
							try
							{
								p.Kill();
								break;
							}
							catch
							{
								break;
							}
						}
					}

					// Gives the process time to release its input. The downloaded video is deleted
					// whether conversion succeeded or not.
					Thread.Sleep(100);
					TryToDelete(destinationFilePath);

					// A killed process leaves a nonzero exit code, so a cancelled conversion takes
					// this failure branch.
					if (p.ExitCode == 0)
					{
						Status = DownloadJobStatus.Finished;
					}
					else
					{
						TryToDelete(outputMp3FilePath);
						Status = DownloadJobStatus.Failed;
					}
					p.Dispose();
				}

				// Because Status keeps reading Cancelling while the cancel event is set, even a
				// failure stored during a cancel ends here as Cancelled.
				if (Status == DownloadJobStatus.Cancelling)
				{
					Status = DownloadJobStatus.Cancelled;
				}
			}
			catch (Exception)
			{
				Status = DownloadJobStatus.Failed;
			}
		}

		/// <summary>
		/// Runs on a WebClient callback thread. The error flag is set before signalling, so the
		/// worker sees it after waking.
		/// </summary>
		private void OnWebClientDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			if (e.Error == null)
			{
				Progress = 100;
			}
			else
			{
				_downloadError = true;
			}
			StatusDetails = string.Empty;
			_downloadCompleted.Set();
		}

		DateTime _lastDownloadProgress;

		/// <summary>
		/// Each progress event also resets the stall timer.
		/// </summary>
		private void OnWebClientDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
			_lastDownloadProgress = DateTime.Now;

			Progress = e.ProgressPercentage;
			StatusDetails = string.Format("{0}%", Progress);
		}

		/// <summary>
		/// Handlers run on thread pool threads, may arrive out of order, and must move to the UI
		/// thread themselves.
		/// </summary>
		private void OnJobUpdated()
		{
			if (JobUpdated != null)
			{
				// Works best (gives the best responsiveness) if async.
				JobUpdated.BeginInvoke(this, EventArgs.Empty, null, null);
			}
		}
		#endregion

		#region Private vars

		private string _title;
		private int _progress;
		private DownloadJobStatus _status;
		private string _statusDetails;
		private bool _downloadError;

		#endregion
	}
}
