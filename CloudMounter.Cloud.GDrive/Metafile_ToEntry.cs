/*
 * Extension methods turn Drive file and shared-drive metadata into local Directory and File
 * entries. Each builder makes the entry from id and name (or overrideName), then passes it through
 * FillTime, which sets its timestamps and returns the same entry.
 */
using CloudMounter.Cloud;
using Google.Apis.Drive.v3.Data;
using System;

namespace CloudMounter.Cloud.GDrive {

	internal static class Metafile_ToEntry {

		internal static Directory ToDirectory(this TeamDrive meta, string overrideName = null) {
			return new Directory(meta.Id, overrideName ?? meta.Name).FillTime(meta);
		}

		internal static Directory ToDirectory(this Google.Apis.Drive.v3.Data.File meta, string overrideName = null) {
			return new Directory(meta.Id, overrideName ?? meta.Name).FillTime(meta);
		}

		internal static File ToFile(this Google.Apis.Drive.v3.Data.File meta, long fileSize = 0) {
			File entry;
			// A type such as application/vnd.google-apps.document yields a GoogleDocFile typed by
			// the suffix after the prefix, here "document". Other files take Size, or fileSize
			// when Size is null.
			if (meta.MimeType.StartsWith(MimeType.GAPPS_PREFIX)) { // is Google Docs typed file
				entry = new GoogleDocFile(meta.Id, meta.Name, meta.MimeType.Substring(MimeType.GAPPS_PREFIX.Length));
			} else {
				entry = new File(meta.Id, meta.Name, meta.Size ?? fileSize);
			}
			return entry.FillTime(meta);
		}

		/// <summary>
		/// Null times stay null. Other values are shifted to the machine's local time.
		/// </summary>
		internal static E FillTime<E>(this E entry, Google.Apis.Drive.v3.Data.File meta) where E : Entry {
			entry.Created = meta.CreatedTimeDateTimeOffset?.LocalDateTime;
			entry.Modified = meta.ModifiedTimeDateTimeOffset?.LocalDateTime;
			return entry;
		}

		internal static E FillTime<E>(this E entry, TeamDrive meta) where E : Entry {
			entry.Created = meta.CreatedTimeDateTimeOffset?.LocalDateTime;
			entry.Modified = meta.CreatedTimeDateTimeOffset?.LocalDateTime;
			return entry;
		}

	}

}
