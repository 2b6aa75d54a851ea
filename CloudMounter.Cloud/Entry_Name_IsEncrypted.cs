/*
 * Flags an entry name as encrypted when its extension exactly matches one of three known values;
 * otherwise it gives no verdict.
 */
namespace CloudMounter.Cloud;

public static class Entry_Name_IsEncrypted
{
    public static bool? IsEncrypted(this Entry.Name name)
    {
        // This older extension marks encrypted files too.
        if (name.ext == ".mountencr")
        {
            return true;
        }
        
        if (name.ext == ".mountencr2")
        {
            return true;
        }

        if (name.ext == ".cmenc3")
        {
            return true;
        }

        // Any other extension yields null rather than false, so this method never returns false.
        return null;
    }
}
