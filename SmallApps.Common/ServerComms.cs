using System;
using Microsoft.Win32;

namespace SmallApps.Common
{
	/// <summary>
	/// Keeps this application's instance record in the current user's registry, under
	/// Software\SmallApps\&lt;appName&gt;. No server API is known beyond the content URL that the
	/// program opens itself, so nothing here goes to the network.
	/// </summary>
	public class ServerComms
	{
		private readonly string _keyPath;
		private readonly string _userName;

		public string AppVersion { get; private set; }
		public string AppInstance { get; private set; }
		public bool IsFirstRun { get; private set; }

		public ServerComms(string appName, string appVersion, string userName)
		{
			_keyPath = @"Software\SmallApps\" + appName;
			_userName = userName;
			AppVersion = appVersion;
		}

		/// <summary>
		/// Loads the instance record; where there is none, this is the first run and a new
		/// instance id is made.
		/// </summary>
		public void Startup()
		{
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(_keyPath))
			{
				AppInstance = key == null ? null : key.GetValue("Instance") as string;
			}

			IsFirstRun = AppInstance == null;
			if (IsFirstRun)
			{
				AppInstance = Guid.NewGuid().ToString();
			}
		}

		/// <summary>
		/// Saves the instance id, and the user name when one was given.
		/// </summary>
		public void Shutdown()
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(_keyPath))
			{
				key.SetValue("Instance", AppInstance);
				if (!string.IsNullOrEmpty(_userName))
				{
					key.SetValue("UserName", _userName);
				}
			}
		}
	}
}
