using System.Windows.Forms;

namespace CloudMounter.ShellExtension.Interop
{
	/// <summary>
	/// The system metrics that the menu asks for, read through Windows Forms, which asks
	/// GetSystemMetrics on Windows and has its own values elsewhere.
	/// </summary>
	internal static class User32
	{
		public enum SystemMetric
		{
			SM_CXMENUCHECK = 71,
			SM_CYMENUCHECK = 72,
		}

		public static int GetSystemMetrics(SystemMetric metric)
		{
			return metric == SystemMetric.SM_CXMENUCHECK ? SystemInformation.MenuCheckSize.Width : SystemInformation.MenuCheckSize.Height;
		}
	}
}
