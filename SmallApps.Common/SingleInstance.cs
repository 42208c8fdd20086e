using System;
using System.Reflection;
using System.Threading;

namespace SmallApps.Common
{
	/// <summary>
	/// Allows one running copy of the application: the first copy holds a mutex named for it, and
	/// a later copy asks the first one to show itself through a registered window message.
	/// </summary>
	public static class SingleInstance
	{
		public static readonly int WM_SHOWFIRSTINSTANCE = WinApi.RegisterWindowMessage("WM_SHOWFIRSTINSTANCE|" + AppName);

		private static Mutex _mutex;

		private static string AppName
		{
			get { return Assembly.GetEntryAssembly().GetName().Name; }
		}

		/// <summary>
		/// Returns false when another copy holds the mutex.
		/// </summary>
		public static bool Start()
		{
			bool createdNew;
			_mutex = new Mutex(true, "Local\\" + AppName, out createdNew);
			return createdNew;
		}

		public static void Stop()
		{
			if (_mutex != null)
			{
				_mutex.ReleaseMutex();
				_mutex = null;
			}
		}

		/// <summary>
		/// Broadcasts WM_SHOWFIRSTINSTANCE, so that the running copy restores itself.
		/// </summary>
		public static void ShowFirstInstance()
		{
			WinApi.PostMessage((IntPtr)WinApi.HWND_BROADCAST, WM_SHOWFIRSTINSTANCE, IntPtr.Zero, IntPtr.Zero);
		}
	}
}
