using System;
using System.Runtime.InteropServices;

namespace SmallApps.Common
{
	/// <summary>
	/// user32 calls; they run only on Windows.
	/// </summary>
	public static class WinApi
	{
		public const int HWND_BROADCAST = 0xffff;
		private const int SW_RESTORE = 9;

		/// <summary>
		/// Restores the window and brings it to the foreground.
		/// </summary>
		public static void ShowToFront(IntPtr hwnd)
		{
			ShowWindow(hwnd, SW_RESTORE);
			SetForegroundWindow(hwnd);
		}

		[DllImport("user32")]
		public static extern int RegisterWindowMessage(string message);

		[DllImport("user32")]
		public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

		[DllImport("user32")]
		private static extern bool ShowWindow(IntPtr hwnd, int nCmdShow);

		[DllImport("user32")]
		private static extern bool SetForegroundWindow(IntPtr hwnd);
	}
}
