using CloudMounter.Cloud;

namespace CloudMounter.Ui
{
    public static class ICloud_Uris
    {
        /// <summary>
        /// The image of a cloud kind, a resource named after the kind.
        /// </summary>
        public static string GetBigImage(ICloud cloud) => $"pack://application:,,,/Images/{cloud.Kind}.png";
    }
}
