using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using CloudMounter.Cloud;

namespace CloudMounter.Ui.Converters
{
    /// <summary>
    /// A mounted drive shows its cloud's image (the parameter holds the drive's cloud options); an
    /// unmounted one shows none.
    /// </summary>
    public sealed class IsMountedToDriveImagePathConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is true && parameter is BasicOptions options
                ? new BitmapImage(new Uri(ICloud_Uris.GetBigImage(options.GetCloud()), UriKind.Absolute))
                : null;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
