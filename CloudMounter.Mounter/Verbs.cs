using System;
using System.Linq;

namespace CloudMounter.Mounter
{
    /// <summary>
    /// The words that the shell extension sends through the pipe, grouped by what they act on.
    /// </summary>
    public static class Verbs
    {
        [AttributeUsage(AttributeTargets.Field)]
        public sealed class StringValueAttribute(string value) : Attribute
        {
            public string Value { get; } = value;
        }

        public enum CMenu
        {
            [StringValue("showmenu")] LinkToClipboard,
            [StringValue("showon")] OpenLink,
            [StringValue("copylink")] Link,
            [StringValue("private")] Private,
            [StringValue("public")] Public,
        }

        public enum Crypto
        {
            [StringValue("encrypt")] Add,
            [StringValue("lock")] Lock,
            [StringValue("unlock")] Unlock,
            [StringValue("decrypt")] Decrypt,
        }

        public enum IconOverlay
        {
            [StringValue("upload")] Overlay1,
            [StringValue("error")] Overlay2,
            [StringValue("download")] Overlay3,
            [StringValue("unlocked")] Overlay4,
            [StringValue("locked")] Overlay5,
        }

        public static string GetStringValue(this Enum value)
            => value.GetType().GetField(value.ToString())!
                .GetCustomAttributes(typeof(StringValueAttribute), false)
                .Cast<StringValueAttribute>().Single().Value;

        /// <summary>
        /// The enum value whose string is the verb, of whichever kind holds it.
        /// </summary>
        public static Enum Get(string verb)
            => new[] { typeof(CMenu), typeof(Crypto), typeof(IconOverlay) }
                .SelectMany(t => Enum.GetValues(t).Cast<Enum>())
                .FirstOrDefault(v => v.GetStringValue() == verb)
               ?? throw new VerbNotFoundException();
    }

    public sealed class VerbNotFoundException : Exception { }
}
