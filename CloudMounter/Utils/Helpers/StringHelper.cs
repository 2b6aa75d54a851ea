/*
 * Formats byte counts as short size strings through Interop.StrFormatByteSize, writing into a
 * 12-character StringBuilder buffer.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;

namespace CloudMounter.Utils.Helpers
{
    public class StringHelper
    {
        /// <summary>
        /// Values above long.MaxValue throw OverflowException. Any other value is cast to long and
        /// formatted by the overload below.
        /// </summary>
        public static string StringFromSize(ulong size)
        {
            if (size > Int64.MaxValue)
            {
                throw new OverflowException(nameof(size));
            }

            return StringFromSize((long)size);
        }

        public static string StringFromSize(long size)
        {
            StringBuilder sb = new StringBuilder(12);
            Interop.StrFormatByteSize(size, sb, sb.Capacity);

            return sb.ToString();
        }
    }
}
