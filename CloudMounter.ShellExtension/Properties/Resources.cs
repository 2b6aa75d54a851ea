using System.Drawing;

namespace CloudMounter.ShellExtension.Properties
{
	/// <summary>
	/// The menu's and the overlays' icons. Each is the same blank
	/// placeholder.
	/// </summary>
	internal static class Resources
	{
		private static Icon Blank => new Icon(typeof(Resources).Assembly.GetManifestResourceStream("blank.ico"));

		internal static Icon CloudMounterIcon => Blank;
		internal static Icon ErrorIcon => Blank;
		internal static Icon UploadIcon => Blank;
		internal static Icon DownloadIcon => Blank;
		internal static Icon LockedIcon => Blank;
		internal static Icon UnlockedIcon => Blank;
	}
}
