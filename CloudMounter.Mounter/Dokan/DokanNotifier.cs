/*
 * Forwards create, delete and rename notices for paths on the mounted volume to the Dokan library.
 * Each method is a single pass-through call bound to the DokanInstance given at construction.
 */
using DokanNet;
using CloudMounter.Mounter;

namespace CloudMounter.Mounter.Dokan
{
    internal sealed partial class DokanNotifier : IDokanNotifier
    {
        /// <summary>
        /// The mount these notices are reported against; it stays fixed for the notifier's
        /// lifetime.
        /// </summary>
        private readonly DokanInstance instance;

        public DokanNotifier(DokanInstance instance)
        {
            this.instance = instance;
        }

        public void NotifyCreate(string path, bool isDirectory) => DokanNet.Dokan.Notify.Create(instance, path, isDirectory);

        public void NotifyDelete(string path, bool isDirectory) => DokanNet.Dokan.Notify.Delete(instance, path, isDirectory);

        public void NotifyRename(string oldPath, string newPath, bool isDirectory, bool isInSameDirectory) =>
            DokanNet.Dokan.Notify.Rename(instance, oldPath, newPath, isDirectory, isInSameDirectory);
    }
}
