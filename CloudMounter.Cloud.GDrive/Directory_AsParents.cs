/*
 * Turns a directory into the parent-id array that create requests need, and rejects the virtual
 * shared directories as read-only.
 */
using System.Runtime.CompilerServices;
namespace CloudMounter.Cloud.GDrive
{
    static internal class Directory_AsParents
	{
		public static string[] AsParents(this Directory directory, [CallerMemberName] string method = null)
		{
			if (directory is SharedDirectory)
				throw new Error.Entry.IsReadonly(directory, method);
			return new[] { directory.Id };
		}
	}
}
