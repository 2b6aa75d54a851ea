/*
 * Strips a required leading prefix from a string, throwing ArgumentException when the string does
 * not start with it.
 */
using System;

namespace CloudMounter.Cloud.S3
{
    static class String_DropPrefix
    {
		internal static string DropPrefix(this string @this, string prefix)
        {
            if (!@this.StartsWith(prefix))
            {
                throw new ArgumentException(@this + " does not start with " + prefix);
            }
            return @this.Substring(prefix.Length);
        }
    }
}
