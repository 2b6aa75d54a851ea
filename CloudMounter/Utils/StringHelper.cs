/*
 * Turns byte counts into readable size strings, either through a native formatter writing into a
 * 12-character buffer or by dividing by powers of 1024 and adding a unit suffix.
 */
using System;
using System.Text;
using Microsoft.Win32;

namespace CloudMounter.Utils
{
    public class StringHelper
    {
        public static string StringFromSize(ulong size)
        {
            StringBuilder builder = new StringBuilder(12);
            Interop.StrFormatByteSize(size, builder, builder.Capacity);
            return builder.ToString();
        }
        static readonly string[] SizeSuffixes
    = new string[] { "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };
        public static string SizeSuffix(ulong value, int decimalPlaces = 1)
        {
            if (decimalPlaces < 0) { decimalPlaces = 0; }

            if (value == 0)
                return string.Format("{0:n" + decimalPlaces + "} {1}", 0, SizeSuffixes[0]);

            // The base-1024 logarithm picks the unit: 1536 gives index 1, so 1536 / 1024 prints
            // "1.5 KB".
            int index = (int)Math.Log(value, 1024);
            decimal newValue = (decimal)value / (1L << (index * 10));
            // A value that would round to 1000 or more moves up one unit, so 1048535 bytes prints
            // "1.0 MB" instead of "1,024.0 KB".
            if (Math.Round(newValue, decimalPlaces) >= 1000)
            {
                index += 1;
                newValue /= 1024;
            }
            return string.Format("{0:n" + decimalPlaces + "} {1}",
                newValue, SizeSuffixes[index]);
        }
    }
}
