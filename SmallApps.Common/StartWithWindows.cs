/*
 * Adds, removes and checks a value in the current user's Run key, named after the entry assembly.
 * The value holds that assembly's path in quotes, so a path with spaces stays one argument,
 * followed by /hide.
 */
using System.Reflection;
using Microsoft.Win32;

namespace SmallApps.Common
{
	/// <summary>
	/// The current user's Run entry that starts the program with /hide, into the tray.
	/// </summary>
	public static class StartWithWindows
	{
		private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

		private static string AppName
		{
			get { return Assembly.GetEntryAssembly().GetName().Name; }
		}

		public static void SaveStartWithWindows(bool start)
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
			{
				if (start)
				{
					key.SetValue(AppName, "\"" + Assembly.GetEntryAssembly().Location + "\" /hide");
				}
				else
				{
					// Passing false makes a missing value no error, so turning the entry off twice
					// is harmless.
					key.DeleteValue(AppName, false);
				}
			}
		}

		public static bool CheckStartWithWindows()
		{
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath))
			{
				return key != null && key.GetValue(AppName) != null;
			}
		}
	}
}
