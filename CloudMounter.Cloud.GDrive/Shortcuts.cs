/*
 * A Drive shortcut shown as the folder or file it points to. The entry's Id is the target's id
 * (empty when the target is gone), so reading and listing go to the target; the shortcut's own id,
 * which removing and moving use, stands under the shortcut's type.
 */
namespace CloudMounter.Cloud.GDrive
{
    internal sealed class DirectoryShortcut : Directory
    {
        public new string Id { get; }

        public DirectoryShortcut(string id, string name, Directory target = null) : base(target?.Id ?? "", name)
        {
            Id = id;
            Created = target?.Created;
            Modified = target?.Modified;
        }
    }

    internal sealed class FileShortcut : File
    {
        public new string Id { get; }

        public FileShortcut(string id, string name, File target = null) : base(target?.Id ?? "", name, target?.Size ?? 0)
        {
            Id = id;
            Created = target?.Created;
            Modified = target?.Modified;
        }
    }
}
