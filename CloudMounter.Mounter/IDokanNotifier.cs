/*
 * Callbacks that report a created, deleted or renamed path and whether it is a directory.
 */
namespace CloudMounter.Mounter;

public interface IDokanNotifier
{
	void NotifyCreate(string path, bool isDirectory);
	void NotifyDelete(string path, bool isDirectory);
	void NotifyRename(string oldPath, string newPath, bool isDirectory, bool isInSameDirectory);
}
