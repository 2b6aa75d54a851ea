/*
 * Renders a DokanNet.FileAccess mask as a compact log string. Categories yields the flag groups in
 * a fixed order. Group emits one "Prefix:letters" token when any of its flags is set, and Attr
 * emits a plain name for a single set flag. The tokens are then flattened and joined with commas.
 */
using System.Collections.Generic;
using System.Linq;

namespace CloudMounter.Mounter.Dokan2041;

internal static class FileAccess_ToShortString
{
    extension(DokanNet.FileAccess access)
    {
        public string ToShortString()
        {
            // The order of these yields fixes the order of the output. A category whose flags are
            // all clear yields nothing, so no empty token appears between commas.
            IEnumerable<IEnumerable<string>> Categories()
            {
                yield return Group("Data",    (DokanNet.FileAccess.ReadData, "R"),       (DokanNet.FileAccess.WriteData,              "W"),         (DokanNet.FileAccess.AppendData,           "A"));
                yield return Group("ExtAttrs", (DokanNet.FileAccess.ReadExtendedAttributes, "R"), (DokanNet.FileAccess.WriteExtendedAttributes,"W"));
                yield return Attr (DokanNet.FileAccess.Execute,       "Execute");
                yield return Attr (DokanNet.FileAccess.DeleteChild,   "DeleteChild");
                yield return Group("Attrs",     (DokanNet.FileAccess.ReadAttributes,  "R"),(DokanNet.FileAccess.WriteAttributes,        "W"));
                yield return Group("Perm",        (DokanNet.FileAccess.ReadPermissions, "R"),(DokanNet.FileAccess.ChangePermissions,      "W"), (DokanNet.FileAccess.SetOwnership, "O"));
                yield return Attr (DokanNet.FileAccess.Delete,        "Delete");
                yield return Attr (DokanNet.FileAccess.Synchronize,   "Synchronize");
                yield return Group("Generic",       (DokanNet.FileAccess.GenericRead, "R"),(DokanNet.FileAccess.GenericWrite,             "W"),     (DokanNet.FileAccess.GenericExecute,   "X"));
            }

            IEnumerable<string> Attr(DokanNet.FileAccess flag, string value)
            {
                if (access.HasFlag(flag)) yield return value;
            }

            // The letters of the set flags are concatenated in argument order. For example,
            // ReadData|WriteData gives "Data:RW", and adding Delete makes the whole result
            // "Data:RW,Delete".
            IEnumerable<string> Group(string prefix, params (DokanNet.FileAccess flag, string value)[] flags)
            {
                var more = string.Join("", flags.SelectMany(f => Attr(f.flag, f.value)));
                if (more != "") yield return $@"{prefix}:{more}";
            }

            // A mask with none of the listed flags produces an empty string.
            return string.Join(",", Categories().SelectMany(x => x));
        }
    }
}
