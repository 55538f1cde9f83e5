// Stand-in for GitHub: an HttpListener on 127.0.0.1 serving RELEASE_DIR as the release repo, through the three calls
// the updater makes (a folder's contents, a git tree, a raw file). Every answer is computed from the folder on disk.
// Run: dotnet run --project stubs/github -- RELEASE_DIR PORT
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

string root = Path.GetFullPath(args[0]);
HttpListener listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
listener.Start();
Console.WriteLine("Serving " + root + " on http://127.0.0.1:" + args[1]);

while (true)
{
    HttpListenerContext context = listener.GetContext();
    string[] parts = context.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
    string file = Path.Combine(root, string.Join("/", parts.Skip(3)));
    byte[] body = null;

    // GET /repos/{owner}/{repo}/contents/{path}
    if (parts.Length >= 4 && parts[0] == "repos" && parts[3] == "contents")
    {
        string path = string.Join("/", parts.Skip(4));
        string folder = Path.Combine(root, path);
        if (Directory.Exists(folder))
        {
            body = Json(Entries(folder).Select(entry => new
            {
                name = Path.GetFileName(entry),
                path = (path + "/" + Path.GetFileName(entry)).TrimStart('/'),
                type = Directory.Exists(entry) ? "dir" : "file",
                sha = Sha(entry)
            }));
        }
    }
    // GET /repos/{owner}/{repo}/git/trees/{sha}
    else if (parts.Length == 6 && parts[0] == "repos" && parts[3] == "git" && parts[4] == "trees")
    {
        // The whole tree is always returned, recursive or not; a folder hash here is not git's
        // tree hash.
        string folder = Directory.GetDirectories(root, "*", SearchOption.AllDirectories).Append(root).FirstOrDefault(dir => Sha(dir) == parts[5]);
        if (folder != null)
        {
            body = Json(new { sha = parts[5], tree = Below(folder, "").ToArray() });
        }
    }
    // GET /{owner}/{repo}/{branch}/{path}
    else if (File.Exists(file))
    {
        body = File.ReadAllBytes(file);
    }

    context.Response.StatusCode = body == null ? 404 : 200;
    body ??= Encoding.UTF8.GetBytes("Not Found");
    context.Response.ContentLength64 = body.Length;
    context.Response.OutputStream.Write(body);
    context.Response.Close();
}

// A folder's entries, in name order
static IEnumerable<string> Entries(string folder)
{
    return Directory.GetFileSystemEntries(folder).OrderBy(entry => entry, StringComparer.Ordinal);
}

// Every entry below a folder, each folder before what it holds
static IEnumerable<object> Below(string folder, string prefix)
{
    foreach (string entry in Entries(folder))
    {
        string path = prefix + Path.GetFileName(entry);
        bool isFolder = Directory.Exists(entry);
        yield return new { path, type = isFolder ? "tree" : "blob", sha = Sha(entry) };
        if (isFolder)
        {
            foreach (object inner in Below(entry, path + "/"))
            {
                yield return inner;
            }
        }
    }
}

// A file's git blob hash; a folder's is a SHA-1 over its entries' names and hashes
static string Sha(string entry)
{
    byte[] data = Directory.Exists(entry)
        ? Encoding.UTF8.GetBytes(string.Concat(Entries(entry).Select(inner => Path.GetFileName(inner) + " " + Sha(inner) + "\n")))
        : Encoding.UTF8.GetBytes("blob " + new FileInfo(entry).Length + "\0").Concat(File.ReadAllBytes(entry)).ToArray();
    return Convert.ToHexStringLower(SHA1.HashData(data));
}

static byte[] Json(object value)
{
    return JsonSerializer.SerializeToUtf8Bytes(value);
}
