/*
 * Drive MIME type strings: the prefix shared by Google Docs types, plus the folder, generic binary
 * and shortcut types.
 */
namespace CloudMounter.Cloud.GDrive {

	internal static class MimeType {
		internal const string GAPPS_PREFIX = "application/vnd.google-apps.";
		internal const string DIRECTORY = "application/vnd.google-apps.folder";
		internal const string BINARY_FILE = "application/octet-stream";
		internal const string SHORTCUT = "application/vnd.google-apps.shortcut";
	}

}
