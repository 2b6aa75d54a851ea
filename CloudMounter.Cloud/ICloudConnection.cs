/*
 * Declares the contract a cloud backend fulfils. A connection lists, moves, creates and removes
 * entries and streams file content, the cloud kind makes fresh options, and a localizer gives its
 * display name. Optional abilities, such as change deltas and ids that stay the same, are separate
 * interfaces a connection may also implement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CloudMounter.Cloud;

public interface IAsyncCloudFileContentGetter
{
    Task GetFileContentAsync(File file, Stream content, CancellationToken cancellationToken = default);
}

public interface IAsyncCloudFileContentSetter
{
    Task SetFileContentAsync(File file, Stream content, CancellationToken cancellationToken = default);
}

/// <summary>
/// Entries changed since the last call; the value is false for removed entries.
/// </summary>
public interface IDeltaGetter
{
    IDictionary<Entry, bool> GetDelta();
}

/// <summary>
/// Marks clouds whose entry ids stay the same across moves and renames.
/// </summary>
public interface IConstIdCloud { }

public interface ICloudConnection : IAsyncCloudFileContentGetter, IAsyncCloudFileContentSetter, IDisposable
{
    BasicOptions BasicOptions { get; }
    DriveInfo GetDrive();
    Directory GetRootDirectory();
    Entry Get(string id);
    IEnumerable<Entry> GetChildren(Directory parent);
    /// <summary>
    /// Takes the source's current parent as well as the entry and a new name, so one call both
    /// moves and renames.
    /// </summary>
    Entry Move(Directory sourceParent, Entry source, Directory destination, string name, bool replace);
    void Remove(Entry source);
    Directory MakeDir(Directory parent, string name);
    File NewFile(Directory parent, string name);
    Task<File> NewFileAsync(Directory parent, string name, Stream content, CancellationToken cancellationToken = default);
    Task<string> GetPublicLinkAsync(Entry entry);
    Task<string> GetWebViewLink(Entry source);
}

public interface ICloud
{
    string Kind { get; }
    Task<BasicOptions> CreateOptionsAsync();
    string GetHumanReadableKind(ILocalizer localizer);
}

public interface ILocalizer
{
    string Localize(string text);
}

public sealed class Result<T>
{
    /// <summary>
    /// Returns a new object on every read, with Status at its default and no Exception.
    /// </summary>
    public static Result<T> Success => new();

    public T Status { get; set; } = default!;
    public Exception? Exception { get; set; }
}
