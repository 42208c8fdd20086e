/*
 * Runs whole download jobs through DownloadManager against a VideoSiteStandIn on a free loopback
 * port, with fresh site and destination folders for each test. Each test lays out videos with
 * AddVideo, creates a job from a watch URL, polls it to its end and checks its status and the
 * destination files. xUnit builds a new instance per test, so every test starts with its own
 * folder and three slots in Settings.Default.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;
using YouTubeDownloader.Properties;
using YouTubeStandIn;

namespace YouTubeDownloader.Tests
{
	/// <summary>
	/// Runs download jobs from DownloadManager down, as MainWindow joins them, against the video
	/// site stand-in. The tests of one class run one at a time, so Settings.Default is theirs.
	/// </summary>
	public class DownloadTests : IDisposable
	{
		private const string Title = "Test Clip";

		private readonly string _siteFolder = NewFolder();
		private readonly string _destinationFolder = NewFolder();
		private readonly int _port;
		private readonly VideoSiteStandIn _site;
		private readonly DownloadManager _manager;

		public DownloadTests()
		{
			// Binding to port 0 lets the system pick a free loopback port; stopping at once frees
			// it for the server.
			TcpListener portFinder = new TcpListener(IPAddress.Loopback, 0);
			portFinder.Start();
			_port = ((IPEndPoint)portFinder.LocalEndpoint).Port;
			portFinder.Stop();

			_site = new VideoSiteStandIn(_siteFolder, _port);
			_site.Start();

			Settings.Default.DestinationDirectory = _destinationFolder;
			Settings.Default.MaxSimultaneousDownloads = 3;
			_manager = new DownloadManager();
		}

		public void Dispose()
		{
			// The manager goes down first, then the server, and only then are the folders deleted.
			_manager.Shutdown();
			_site.Stop();
			Directory.Delete(_siteFolder, true);
			Directory.Delete(_destinationFolder, true);
		}

		[Fact]
		public void VideoDownloadSavesThePreferredStreamUnderThePageTitle()
		{
			// Both 18 and 22 are served, and the saved bytes must be those of 18, so 18 has to
			// win.
			byte[] stream18 = AddVideo("v1", 18, 22);

			DownloadJob job = _manager.CreateJob(WatchUrl("v1"), false);

			Assert.Equal(DownloadJobStatus.Finished, WaitForEnd(job));
			Assert.Equal(Title, job.Title);
			Assert.Equal(new[] { Title + ".mp4" }, DestinationFiles());
			Assert.Equal(stream18, File.ReadAllBytes(Path.Combine(_destinationFolder, Title + ".mp4")));
		}

		[Fact]
		public void Mp3DownloadIsConvertedWithFfmpegAndTheVideoDeleted()
		{
			// An ffmpeg.exe is put beside the entry assembly's file, copied from /usr/bin/ffmpeg,
			// when none is there.
			string ffmpeg = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "ffmpeg.exe");
			if (!File.Exists(ffmpeg))
			{
				File.Copy("/usr/bin/ffmpeg", ffmpeg);
			}
			Directory.CreateDirectory(Path.Combine(_siteFolder, "v2"));
			File.WriteAllText(Path.Combine(_siteFolder, "v2", "title.txt"), Title);
			// The lavfi sine source makes one second of a 440 Hz tone as AAC in stream 18, so
			// conversion has real audio.
			RunFfmpeg("-f lavfi -i sine=frequency=440:duration=1 -c:a aac \"" + Path.Combine(_siteFolder, "v2", "18.mp4") + "\"");

			DownloadJob job = _manager.CreateJob(WatchUrl("v2"), true);

			Assert.Equal(DownloadJobStatus.Finished, WaitForEnd(job));
			Assert.Equal(new[] { Title + ".mp3" }, DestinationFiles());
			Assert.True(new FileInfo(Path.Combine(_destinationFolder, Title + ".mp3")).Length > 0);
		}

		[Fact]
		public void UnknownVideoFailsAndLeavesNoFile()
		{
			DownloadJob job = _manager.CreateJob(WatchUrl("missing"), false);

			Assert.Equal(DownloadJobStatus.Failed, WaitForEnd(job));
			Assert.Empty(DestinationFiles());
		}

		[Fact]
		public void MissingPreferredStreamFallsBackToTheNearestOfTheSameFormat()
		{
			// With no 18, the test expects 22 and not 43.
			byte[] stream22 = AddVideo("v3", 22, 43);

			DownloadJob job = _manager.CreateJob(WatchUrl("v3"), false);

			Assert.Equal(DownloadJobStatus.Finished, WaitForEnd(job));
			Assert.Equal(stream22, File.ReadAllBytes(Path.Combine(_destinationFolder, Title + ".mp4")));
		}

		[Fact]
		public void SecondDownloadOfTheSameTitleGetsANumberedName()
		{
			byte[] stream18 = AddVideo("v4", 18);
			// This file takes the plain title's name before the job runs.
			File.WriteAllText(Path.Combine(_destinationFolder, Title + ".mp4"), "earlier download");

			DownloadJob job = _manager.CreateJob(WatchUrl("v4"), false);

			Assert.Equal(DownloadJobStatus.Finished, WaitForEnd(job));
			Assert.Equal(stream18, File.ReadAllBytes(Path.Combine(_destinationFolder, Title + " (1).mp4")));
		}

		[Fact]
		public void CancelledQueuedJobIsNeverStarted()
		{
			AddVideo("v5", 18);
			// With zero slots the job stays queued, so Cancel hits a job that never started;
			// raising the limit afterwards checks that it stays cancelled.
			Settings.Default.MaxSimultaneousDownloads = 0;
			DownloadJob job = _manager.CreateJob(WatchUrl("v5"), false);

			job.Cancel();
			Assert.Equal(DownloadJobStatus.Cancelled, job.Status);

			Settings.Default.MaxSimultaneousDownloads = 3;
			Thread.Sleep(1500);
			Assert.Equal(DownloadJobStatus.Cancelled, job.Status);
			// The page was never read, so the link is still the title.
			Assert.Equal(WatchUrl("v5"), job.Title);
			Assert.Empty(DestinationFiles());
		}

		[Fact]
		public void QueuedJobWaitsForAFreeSlot()
		{
			AddVideo("v6", 18);
			Settings.Default.MaxSimultaneousDownloads = 0;
			DownloadJob job = _manager.CreateJob(WatchUrl("v6"), false);

			Thread.Sleep(1500);
			Assert.Equal(DownloadJobStatus.Queued, job.Status);

			// The test expects the manager to pick up the raised limit for a job already queued.
			Settings.Default.MaxSimultaneousDownloads = 1;
			Assert.Equal(DownloadJobStatus.Finished, WaitForEnd(job));
		}

		#region Helpers

		private static string NewFolder()
		{
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(path);
			return path;
		}

		private string WatchUrl(string id)
		{
			return string.Format("http://127.0.0.1:{0}/watch?v={1}", _port, id);
		}

		/// <summary>
		/// Lays out a video with the given streams, each of different bytes; returns the first's.
		/// </summary>
		private byte[] AddVideo(string id, params int[] itags)
		{
			string folder = Path.Combine(_siteFolder, id);
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "title.txt"), Title);
			byte[] first = null;
			foreach (int itag in itags)
			{
				// Byte i is i times the itag modulo 256, so streams differ from byte 1 on: at i =
				// 15, itag 18 gives 270 → 14 and itag 22 gives 330 → 74.
				byte[] bytes = Enumerable.Range(0, 20000).Select(i => (byte)(i * itag)).ToArray();
				// The name is the itag plus the AllFormats extension, which the server's integer
				// name check and its itag + ".*" lookup both need.
				File.WriteAllBytes(Path.Combine(folder, itag + "." + YouTubeInterface.AllFormats[itag].Format), bytes);
				first = first ?? bytes;
			}
			return first;
		}

		private string[] DestinationFiles()
		{
			// Sorting makes the comparison independent of the order GetFiles returns.
			return Directory.GetFiles(_destinationFolder).Select(Path.GetFileName).OrderBy(n => n).ToArray();
		}

		private static DownloadJobStatus WaitForEnd(DownloadJob job)
		{
			Stopwatch watch = Stopwatch.StartNew();
			// Polls every 100 ms for at most 60 s, then returns the status as it stands, so a hung
			// job fails its assertion instead of stalling the run.
			while (!job.IsTerminalStatus && watch.Elapsed.TotalSeconds < 60)
			{
				Thread.Sleep(100);
			}
			return job.Status;
		}

		private static void RunFfmpeg(string arguments)
		{
			// -y lets ffmpeg overwrite an existing output; a nonzero exit code fails the test.
			ProcessStartInfo info = new ProcessStartInfo("ffmpeg", "-loglevel error -y " + arguments) { UseShellExecute = false };
			using (Process p = Process.Start(info))
			{
				p.WaitForExit();
				Assert.Equal(0, p.ExitCode);
			}
		}

		#endregion
	}
}
