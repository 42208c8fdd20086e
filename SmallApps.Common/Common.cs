using System.Globalization;
using System.Threading;

namespace SmallApps.Common
{
	public static class Common
	{
		/// <summary>
		/// The current thread's culture and UI culture become the named culture.
		/// </summary>
		public static void SetCulture(string name)
		{
			CultureInfo culture = new CultureInfo(name);
			Thread.CurrentThread.CurrentCulture = culture;
			Thread.CurrentThread.CurrentUICulture = culture;
		}
	}
}
