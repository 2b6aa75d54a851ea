/*
 * Tests the Mega connection against a service whose accounts are folders under a temporary root.
 * Each folder holds a .password file. NewAccount makes such an account and options for it, and the
 * tests connect, run the shared file checks and resume from the saved session. They also check
 * that a wrong password and an expired session without a password are refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CloudMounter.Cloud;
using CloudMounter.Cloud.Mega;
using Xunit;
using File = CloudMounter.Cloud.File;

using static CloudMounter.Tests.CloudContent;

namespace CloudMounter.Tests;

public class MegaTests
{
    private static readonly string Root = System.IO.Directory.CreateTempSubdirectory("mega").FullName;

    /// <summary>
    /// The variable is set in the static constructor, so CM_MEGA_ROOT is in place before any test
    /// creates options.
    /// </summary>
    static MegaTests() => Environment.SetEnvironmentVariable("CM_MEGA_ROOT", Root);

    /// <summary>
    /// A random 8-character address keeps each test on its own empty account. CreateOptionsAsync is
    /// waited on synchronously.
    /// </summary>
    private static MegaOptions NewAccount(string password)
    {
        var email = Guid.NewGuid().ToString("N")[..8] + "@localhost";
        System.IO.Directory.CreateDirectory(Path.Combine(Root, email));
        System.IO.File.WriteAllText(Path.Combine(Root, email, ".password"), password);
        var options = (MegaOptions)MegaOptions.CLOUD.CreateOptionsAsync().Result;
        options.Account = email;
        options.Password = password;
        return options;
    }

    [Fact]
    public async Task Mega_signs_in_keeps_the_session_and_does_the_file_jobs()
    {
        var options = NewAccount("pw");
        using var c = await options.ConnectAsync();
        // After a successful connect the password is no longer held; only the session credentials
        // remain.
        Assert.Null(options.Password);
        Assert.True(options.DriveSpace.FreeBytes > 0);
        var docs = await MakeDocsAsync(c);
        var (root, _, sub, a) = docs;
        Assert.Equal(11, c.GetDrive().UsedBytes);

        await MoveOverCopyAndRemoveAsync(c, docs, ((Connection)c).Copy(a, sub, "copy.txt"));

        // The session is the credential: a new options object with it connects without password.
        var again = (MegaOptions)await MegaOptions.CLOUD.CreateOptionsAsync();
        (again.CredentialUser, again.CredentialPassword) = (options.CredentialUser, options.CredentialPassword);
        using var resumed = await again.ConnectAsync();
        // root comes from the first connection, and listing it through the resumed one shows that
        // both see the same account.
        Assert.Empty(resumed.GetChildren(root));
    }

    [Fact]
    public async Task Mega_refuses_a_wrong_password_and_an_expired_session_without_one()
    {
        var options = NewAccount("pw");
        options.Password = "wrong";
        await Assert.ThrowsAsync<Error.Auth>(() => options.ConnectAsync());
        options.Password = null;
        // Without a password, a session value the service refuses leaves nothing to sign in with
        // again, so Error.Auth is expected.
        options.CredentialPassword = options.Account + "/expired";
        await Assert.ThrowsAsync<Error.Auth>(() => options.ConnectAsync());
    }
}
