/*
 * Tests the registry helpers against the current user's hive. The Run entry for the running entry
 * assembly is written, seen and removed, and a ServerComms instance id carries over from one
 * Startup and Shutdown pair to the next.
 */
using System;
using Microsoft.Win32;
using SmallApps.Common;
using Xunit;

namespace YouTubeDownloader.Tests
{
	public class SmallAppsCommonTests
	{
		[Fact]
		public void StartWithWindowsEntryIsWrittenSeenAndRemoved()
		{
			StartWithWindows.SaveStartWithWindows(true);
			Assert.True(StartWithWindows.CheckStartWithWindows());

			StartWithWindows.SaveStartWithWindows(false);
			Assert.False(StartWithWindows.CheckStartWithWindows());
		}

		[Fact]
		public void ServerCommsTellsFirstRunFromLaterRunWithTheSameInstance()
		{
			string appName = "Test" + Guid.NewGuid().ToString("N");
			try
			{
				ServerComms first = new ServerComms(appName, "1.0", string.Empty);
				first.Startup();
				Assert.True(first.IsFirstRun);
				first.Shutdown();

				ServerComms later = new ServerComms(appName, "1.0", string.Empty);
				later.Startup();
				Assert.False(later.IsFirstRun);
				Assert.Equal(first.AppInstance, later.AppInstance);
			}
			finally
			{
				// Passing false makes a missing key no error, so cleanup also works if Shutdown
				// never ran.
				Registry.CurrentUser.DeleteSubKeyTree(@"Software\SmallApps\" + appName, false);
			}
		}
	}
}
