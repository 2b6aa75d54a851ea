/*
 * Tests the connection over a local folder and the helpers the cloud test classes share.
 * TempFolder gives each test instance its own folder, removed on Dispose. CloudContent turns text
 * into upload streams and file content back into text. MakeDocsAsync and
 * MoveOverCopyAndRemoveAsync build the same "docs" tree on an empty account and take it apart
 * again. The local tests also cover missing and read-only errors and a round trip of mount options
 * through the JSON serializer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using CloudMounter.Cloud;
using Xunit;
using Directory = CloudMounter.Cloud.Directory;
using File = CloudMounter.Cloud.File;
using LocalOptions = CloudMounter.Cloud.Local.Options;

using static CloudMounter.Tests.CloudContent;

namespace CloudMounter.Tests;

/// <summary>
/// The folder is created when the instance is built and deleted recursively on Dispose, along with
/// anything the test left in it.
/// </summary>
public sealed class TempFolder : IDisposable
{
    public readonly string Path = System.IO.Directory.CreateTempSubdirectory("cm-").FullName;
    public void Dispose() => System.IO.Directory.Delete(Path, true);
}

/// <summary>
/// Content of a cloud file as text, and text as content.
/// </summary>
public static class CloudContent
{
    /// <summary>
    /// The whole content is copied into memory and decoded as UTF-8, so this helper suits only
    /// small test files.
    /// </summary>
    public static async Task<string> ReadAsync(ICloudConnection c, File f)
    {
        var s = new MemoryStream();
        await c.GetFileContentAsync(f, s);
        return Encoding.UTF8.GetString(s.ToArray());
    }

    /// <summary>
    /// The stream starts at position 0, so it can be uploaded as is.
    /// </summary>
    public static MemoryStream Text(string s) => new(Encoding.UTF8.GetBytes(s));

    /// <summary>
    /// On an empty account: makes "docs" with "sub", "a.txt" and "b.txt", and checks the lists and
    /// a.txt's content.
    /// </summary>
    public static async Task<(Directory Root, Directory Dir, Directory Sub, File A)> MakeDocsAsync(ICloudConnection c)
    {
        var root = c.GetRootDirectory();
        var dir = c.MakeDir(root, "docs");
        var sub = c.MakeDir(dir, "sub");
        var a = await c.NewFileAsync(dir, "a.txt", Text("hello"));
        await c.NewFileAsync(dir, "b.txt", Text("world!"));
        // This check fails unless root was empty before the call, so each caller needs a fresh
        // account.
        Assert.Equal(["docs"], c.GetChildren(root).Select(e => e.GetName()));
        // A directory reports size 0. Tuples sort by name first, so the expected list is in name
        // order.
        Assert.Equal([("a.txt", 5L), ("b.txt", 6L), ("sub", 0L)], c.GetChildren(dir).Select(e => (e.GetName(), e.GetFileSize())).Order());
        Assert.Equal("hello", await ReadAsync(c, (File)c.Get(a.Id)));
        return (root, dir, sub, a);
    }

    /// <summary>
    /// After MakeDocsAsync and a copy of a.txt as sub/copy.txt: checks the copy, moves a.txt over
    /// it, removes "docs" and checks that the account is empty again; gives the moved file.
    /// </summary>
    public static async Task<Entry> MoveOverCopyAndRemoveAsync(ICloudConnection c, (Directory Root, Directory Dir, Directory Sub, File A) docs, Entry copy)
    {
        Assert.Equal("hello", await ReadAsync(c, (File)copy));
        // With replace true, a.txt overwrites the existing copy.txt instead of failing.
        var moved = c.Move(docs.Dir, docs.A, docs.Sub, "copy.txt", true);
        Assert.Equal(["copy.txt"], c.GetChildren(docs.Sub).Select(e => e.GetName()));
        Assert.Equal("hello", await ReadAsync(c, (File)moved));
        // Removing "docs" takes sub and its copy.txt with it, which leaves root empty.
        c.Remove(docs.Dir);
        Assert.Empty(c.GetChildren(docs.Root));
        Assert.Throws<Error.NotFound>(() => c.Get(docs.Dir.Id));
        return moved;
    }
}

/// <summary>
/// xunit builds a new instance for each test, so every test runs on its own empty folder.
/// </summary>
public class LocalCloudTests : IDisposable
{
    private readonly TempFolder temp = new();
    public void Dispose() => temp.Dispose();

    [Fact]
    public async Task Local_folder_connection_does_the_file_jobs()
    {
        using var c = await new LocalOptions(temp.Path).ConnectAsync();
        var drive = c.GetDrive();
        Assert.True(drive.TotalBytes > 0 && drive.FreeBytes > 0);

        var root = c.GetRootDirectory();
        var sub = c.MakeDir(root, "sub");
        var file = await c.NewFileAsync(sub, "a.txt", Text("hello"));
        Assert.Equal("hello", await ReadAsync(c, file));
        // The content is replaced in place. The file is then read through a fresh Get so the check
        // does not rest on the old entry.
        await c.SetFileContentAsync(file, Text("hi"));
        Assert.Equal("hi", await ReadAsync(c, (File)c.Get(file.Id)));

        Assert.Equal(["sub"], c.GetChildren(root).Select(e => e.GetName()));
        // Copy is the local connection's own call, outside ICloudConnection.
        var copy = (Entry)c.GetType().GetMethod("Copy")!.Invoke(c, [file, root, "b.txt"])!;
        var moved = c.Move(sub, file, root, "c.txt", false);
        Assert.Equal(["b.txt", "c.txt", "sub"], c.GetChildren(root).Select(e => e.GetName()).Order());
        // Replacing: b.txt takes c.txt's place.
        c.Move(root, copy, root, "c.txt", true);
        // moved.Id is a path, so after the replace it names c.txt holding the copy's content,
        // "hi".
        Assert.Equal("hi", await ReadAsync(c, (File)c.Get(moved.Id)));
        c.Remove(c.Get(moved.Id));
        c.Remove(sub);
        Assert.Empty(c.GetChildren(root));
    }

    [Fact]
    public async Task Missing_and_read_only_entries_fail_with_cloud_errors()
    {
        using var c = await new LocalOptions(temp.Path).ConnectAsync();
        var root = c.GetRootDirectory();
        var missing = Path.Combine(temp.Path, "none.txt");
        // Local ids are full paths, so a path under the folder that does not exist serves as a
        // missing id.
        Assert.Throws<Error.NotFound>(() => c.Get(missing));
        await Assert.ThrowsAsync<Error.NotFound>(() => c.GetFileContentAsync(new File(missing, "none.txt", 0), new MemoryStream()));
        Assert.Throws<Error.NotFound>(() => c.Move(root, new File(missing, "none.txt", 0), root, "x.txt", false));

        // NewFile makes an empty file, and its id is a real path on disk, so FileInfo can set the
        // read-only attribute on it.
        var file = c.NewFile(root, "ro.txt");
        new FileInfo(file.Id).IsReadOnly = true;
        await Assert.ThrowsAsync<Error.Entry.IsReadonly>(() => c.SetFileContentAsync(file, Text("x")));
    }

    [Fact]
    public void Options_round_trip_through_the_drives_json_serializer()
    {
        // LocalOptions is listed as a known type, so CloudOptions reads back as LocalOptions and
        // not as a bare base type.
        var serializer = new DataContractJsonSerializer(typeof(List<Mounter.Options>), new[] { typeof(LocalOptions) });
        var drive = new Mounter.Options(new LocalOptions(temp.Path)) { Letter = "Q", ShouldMount = true };
        var stream = new MemoryStream();
        serializer.WriteObject(stream, new List<Mounter.Options> { drive });
        stream.Position = 0;
        var back = ((List<Mounter.Options>)serializer.ReadObject(stream)!).Single();
        var local = Assert.IsType<LocalOptions>(back.CloudOptions);
        // The local Id is the folder's own name, and Letter, ShouldMount and Label keep their
        // values through the round trip.
        Assert.Equal((temp.Path, "Q", true, drive.Label, Path.GetFileName(temp.Path)), (local.LocalPath, back.Letter, back.ShouldMount, back.Label, local.Id));
        Assert.Equal(LocalOptions.KIND, local.GetCloud().Kind);
    }
}
