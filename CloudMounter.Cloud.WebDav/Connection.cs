/*
 * A WebDAV server as a cloud connection, spoken over HttpClient: PROPFIND lists and reads
 * properties, GET and PUT move content, MKCOL makes folders, COPY and MOVE copy and rename, DELETE
 * removes. An entry's Id is its path below the drive's URL ("/a/b.txt"). 401 gives Error.Auth and
 * 404 gives Error.NotFound.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace CloudMounter.Cloud.WebDav
{
    /// <summary>
    /// Every request goes through Send, which maps statuses to Error types. The synchronous members
    /// block on it, and the async ones run it on the thread pool.
    /// </summary>
    internal sealed class Connection : ICloudConnection
    {
        private static readonly XNamespace DAV = "DAV:";
        /// <summary>
        /// The body of every PROPFIND, asking for all properties.
        /// </summary>
        private const string PROPFIND = "<?xml version=\"1.0\"?><propfind xmlns=\"DAV:\"><allprop/></propfind>";
        /// <summary>
        /// BaseAddress is the drive's URL; the paths of all requests are relative to it.
        /// </summary>
        private readonly HttpClient http;

        public WebDavOptions Options { get; }
        public BasicOptions BasicOptions => Options;

        internal Connection(HttpClient http, WebDavOptions options)
        {
            this.http = http;
            Options = options;
        }

        /// <summary>
        /// Escapes each segment but keeps the slashes, then drops the leading slash so the path
        /// resolves below BaseAddress. For example, "/my docs/a#1.txt" becomes
        /// "my%20docs/a%231.txt". The drive's own path stays in the URL only if BaseAddress ends in
        /// "/".
        /// </summary>
        private static string Escape(string id) => string.Join("/", id.Split('/').Select(Uri.EscapeDataString)).TrimStart('/');

        private HttpResponseMessage Send(string method, string id, HttpContent? content = null, string? depth = null, string? destination = null, bool? overwrite = null, CancellationToken ct = default)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), Escape(id)) { Content = content };
            if (depth != null) request.Headers.Add("Depth", depth);
            // Destination must be an absolute URI, so it is built from the target id the same way
            // and resolved against BaseAddress.
            if (destination != null) request.Headers.Add("Destination", new Uri(http.BaseAddress!, Escape(destination)).AbsoluteUri);
            // "T" lets the server replace an existing target; "F" makes it refuse.
            if (overwrite != null) request.Headers.Add("Overwrite", overwrite.Value ? "T" : "F");
            HttpResponseMessage response;
            try
            {
                // Only the headers are awaited, so a GET body can be streamed by the caller, who
                // disposes the response.
                response = http.Send(request, HttpCompletionOption.ResponseHeadersRead, ct);
            }
            catch (HttpRequestException e)
            {
                throw new Error.Network(e);
            }
            // 401, 404 and 403 get their own Error types. Any other failure status becomes a plain
            // Error naming the method, id and status. Only success statuses return the response.
            return response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => throw new Error.Auth { options = Options },
                HttpStatusCode.NotFound => throw new Error.NotFound(id),
                HttpStatusCode.Forbidden => throw new Error.AccessDenied(new HttpRequestException(response.ReasonPhrase)),
                _ when !response.IsSuccessStatusCode => throw new Error($"{method} {id}: {(int)response.StatusCode} {response.ReasonPhrase}"),
                _ => response
            };
        }

        /// <summary>
        /// The entries of a multistatus answer, the asked folder itself first for Depth 1.
        /// </summary>
        internal static IEnumerable<(Entry Entry, XElement Prop)> Parse(string xml, Uri baseAddress)
        {
            foreach (var response in XDocument.Parse(xml).Descendants(DAV + "response"))
            {
                // An href may be absolute or a bare path. After resolving it, the base path is cut
                // off, and the rest is unescaped and trimmed of slashes. With base path "/dav/"
                // and href "/dav/my%20docs/", the id becomes "/my docs" and the name "my docs".
                // The base itself gives "/" with name "".
                var href = new Uri(baseAddress, response.Element(DAV + "href")!.Value).AbsolutePath;
                var id = "/" + Uri.UnescapeDataString(href.Substring(baseAddress.AbsolutePath.Length)).Trim('/');
                // When a response has several propstat blocks, the first prop is used.
                var prop = response.Descendants(DAV + "prop").First();
                var name = id == "/" ? "" : id.Substring(id.LastIndexOf('/') + 1);
                // A getlastmodified that DateTime.TryParse cannot read leaves Modified null.
                var modified = DateTime.TryParse(prop.Element(DAV + "getlastmodified")?.Value, out var m) ? m : (DateTime?)null;
                // A collection resourcetype makes a folder and anything else a file. The file size
                // is 0 when getcontentlength is missing or is not a number.
                Entry entry = prop.Element(DAV + "resourcetype")?.Element(DAV + "collection") != null
                    ? new Directory(id, name)
                    : new File(id, name, long.TryParse(prop.Element(DAV + "getcontentlength")?.Value, out var size) ? size : 0);
                entry.Modified = modified;
                yield return (entry, prop);
            }
        }

        private List<(Entry Entry, XElement Prop)> PropFind(string id, string depth)
        {
            using var response = Send("PROPFIND", id, new StringContent(PROPFIND, Encoding.UTF8, "application/xml"), depth);
            // The body is read whole, and ToList runs the lazy Parse before the using disposes the
            // response.
            return Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult(), http.BaseAddress!).ToList();
        }

        /// <summary>
        /// "/docs/" and "a" give "/docs/a"; the root "/" and "a" give "/a".
        /// </summary>
        private static string PathOf(Directory parent, string name) => parent.Id.TrimEnd('/') + "/" + name;

        public DriveInfo GetDrive()
        {
            // Sizes only where the server gives the quota properties.
            var prop = PropFind("/", "0")[0].Prop;
            long? Read(string name) => long.TryParse(prop.Element(DAV + name)?.Value, out var v) ? v : null;
            // Without quota-available-bytes, free is long.MaxValue.
            var free = Read("quota-available-bytes") ?? long.MaxValue;
            var used = Read("quota-used-bytes");
            // Total is used plus free when both are known, so 100 used and 900 free give 1000.
            // Without used, total equals free and used stays null.
            return new DriveInfo(used, free, used + free ?? free);
        }

        public Directory GetRootDirectory() => new Directory("/", "");

        /// <summary>
        /// Depth 0 answers with only the entry asked for.
        /// </summary>
        public Entry Get(string id) => PropFind(id, "0")[0].Entry;

        public IEnumerable<Entry> GetChildren(Directory parent)
            => PropFind(parent.Id, "1").Select(p => p.Entry).Where(e => e.Id != "/" + parent.Id.Trim('/')).ToList();

        public Entry Copy(Entry source, Directory destination, string name)
        {
            var target = PathOf(destination, name);
            // Depth infinity copies a folder with everything under it, and an existing target is
            // replaced. The new entry is then read back from the server.
            Send("COPY", source.Id, destination: target, overwrite: true, depth: "infinity").Dispose();
            return Get(target);
        }

        public Entry Move(Directory sourceParent, Entry source, Directory destination, string name, bool replace)
        {
            var target = PathOf(destination, name);
            // With replace false, a refusal over an existing target comes back as a failed status
            // and so as an Error from Send. The moved entry is then read back.
            Send("MOVE", source.Id, destination: target, overwrite: replace).Dispose();
            return Get(target);
        }

        public void Remove(Entry source) => Send("DELETE", source.Id).Dispose();

        public Directory MakeDir(Directory parent, string name)
        {
            var path = PathOf(parent, name);
            // MKCOL creates one level, so the parent must already exist on the server.
            Send("MKCOL", path).Dispose();
            return new Directory(path, name);
        }

        public File NewFile(Directory parent, string name)
        {
            var file = new File(PathOf(parent, name), name, 0);
            // An empty upload creates the file on the server; this blocks until it is done.
            SetFileContentAsync(file, new MemoryStream()).GetAwaiter().GetResult();
            return file;
        }

        public async Task<File> NewFileAsync(Directory parent, string name, Stream content, CancellationToken cancellationToken = default)
        {
            var file = new File(PathOf(parent, name), name, 0);
            await SetFileContentAsync(file, content, cancellationToken).ConfigureAwait(false);
            return file;
        }

        public Task GetFileContentAsync(File file, Stream content, CancellationToken cancellationToken = default)
            => Task.Run(async () =>
            {
                // Send blocks, so it runs on the thread pool along with the rest of the download.
                using var response = Send("GET", file.Id, ct: cancellationToken);
                await response.Content.CopyToAsync(content, cancellationToken).ConfigureAwait(false);
            }, cancellationToken);

        public Task SetFileContentAsync(File file, Stream content, CancellationToken cancellationToken = default)
            => Task.Run(() =>
            {
                // The content is buffered whole in memory before the PUT, and the entry's size is
                // the number of bytes buffered.
                var bytes = new MemoryStream();
                content.CopyTo(bytes);
                Send("PUT", file.Id, new ByteArrayContent(bytes.ToArray()), ct: cancellationToken).Dispose();
                file.SetFileSize(bytes.Length);
            }, cancellationToken);

        public Task<string> GetPublicLinkAsync(Entry entry) => throw new NotImplementedException();

        public Task<string> GetWebViewLink(Entry source) => throw new NotImplementedException();

        /// <summary>
        /// Disposes the HttpClient that was passed in through the constructor.
        /// </summary>
        public void Dispose() => http.Dispose();
    }
}
