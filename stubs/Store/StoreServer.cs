// Stand-in for the community store server: the API the toolset calls, kept in memory.
// Sign-in is not rebuilt: each upload token given on the command line just names its user.
// The real store signs archives and the tools package with its private key, which no stand-in
// may hold, so this one sends no signature.
//
//   dotnet run --project stubs/Store -- --urls http://127.0.0.1:5080
//       --token <token>=<username>[:<display name>[:dev]] ...  [--tools-version 1.2.18] [--tools-notes "..."]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace BelnezaStoreStandIn
{
    public class StoreServer
    {
        class User { public string username, displayName; public bool dev; }

        class Version
        {
            public string id, version, name, description, category, sourceNamespace, owner, createdAt, archiveSha;
            public JsonNode manifest;
            public byte[] archive, image;
            public int downloads;
        }

        readonly Dictionary<string, User> _tokens = new Dictionary<string, User>();
        readonly List<Version> _versions = new List<Version>();                                          // in upload order
        readonly Dictionary<string, Dictionary<string, int>> _ratings = new Dictionary<string, Dictionary<string, int>>();   // id -> user -> stars
        readonly object _lock = new object();
        string _toolsVersion, _toolsNotes = "";

        public static void Main(string[] args) => Create(args).Run();

        /// The web app, with the tokens and tools version taken from the arguments; the rest go to ASP.NET Core.
        public static WebApplication Create(string[] args)
        {
            var store = new StoreServer();
            var rest = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--token" && i + 1 < args.Length)
                {
                    var kv = args[++i].Split('=', 2);
                    var who = kv[1].Split(':');
                    store._tokens[kv[0]] = new User { username = who[0], displayName = who.Length > 1 ? who[1] : who[0], dev = who.Length > 2 && who[2] == "dev" };
                }
                else if (args[i] == "--tools-version" && i + 1 < args.Length) store._toolsVersion = args[++i];
                else if (args[i] == "--tools-notes" && i + 1 < args.Length) store._toolsNotes = args[++i];
                else rest.Add(args[i]);
            }
            var app = WebApplication.CreateBuilder(rest.ToArray()).Build();
            store.Map(app);
            return app;
        }

        static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

        User Caller(HttpRequest req)
        {
            string auth = req.Headers.Authorization.ToString();
            return auth.StartsWith("Bearer ") && _tokens.TryGetValue(auth.Substring(7), out var u) ? u : null;
        }

        IEnumerable<IGrouping<string, Version>> Packages() =>
            _versions.GroupBy(v => v.id).OrderByDescending(g => g.Max(v => _versions.IndexOf(v)));

        Version Newest(IEnumerable<Version> versions) => versions.OrderByDescending(v => v.version, VersionOrder).First();

        static readonly Comparer<string> VersionOrder = Comparer<string>.Create((a, b) =>
        {
            var x = a.Split('.'); var y = b.Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int p = i < x.Length && int.TryParse(x[i], out var xi) ? xi : 0, q = i < y.Length && int.TryParse(y[i], out var yi) ? yi : 0;
                if (p != q) return p.CompareTo(q);
            }
            return 0;
        });

        object Listing(IGrouping<string, Version> g, User caller)
        {
            var v = Newest(g);
            _ratings.TryGetValue(g.Key, out var r);
            return new
            {
                v.id, v.version, v.name, author = v.owner, v.description, v.category, v.sourceNamespace, v.archiveSha,
                archiveSize = (long)v.archive.Length, status = "approved", downloads = g.Sum(x => x.downloads), v.createdAt,
                hasImage = v.image != null, signature = (string)null,
                ratingAvg = r == null || r.Count == 0 ? 0f : (float)r.Values.Average(), ratingCount = r?.Count ?? 0,
                myRating = caller != null && r != null && r.TryGetValue(caller.username, out var mine) ? mine : 0,
            };
        }

        Version Find(string id, string version) => _versions.FirstOrDefault(v => v.id == id && v.version == version);

        void Map(WebApplication app)
        {
            app.MapGet("/api/upload-identity", (HttpRequest req) =>
            {
                var u = Caller(req);
                return u == null ? Error(401, "unknown or missing upload token")
                    : Results.Json(new { u.username, u.displayName, verified = true, u.dev });
            });

            app.MapGet("/api/tools/version", () => _toolsVersion == null ? Error(404, "no tools version published")
                : Results.Json(new { version = _toolsVersion, notes = _toolsNotes, signature = (string)null }));

            app.MapGet("/api/packages", (HttpRequest req) =>
            {
                lock (_lock) return Results.Json(new { packages = Packages().Select(g => Listing(g, Caller(req))).ToList() });
            });

            app.MapGet("/api/packages/{id}", (string id) =>
            {
                lock (_lock)
                {
                    var versions = _versions.Where(v => v.id == id).ToList();
                    if (versions.Count == 0) return Error(404, "no package " + id);
                    return Results.Json(new { versions = versions.Select(v => new { v.id, v.version, v.archiveSha, status = "approved", signature = (string)null, v.manifest }) });
                }
            });

            app.MapGet("/api/packages/{id}/{version}/download", (string id, string version) =>
            {
                lock (_lock)
                {
                    var v = Find(id, version);
                    if (v == null) return Error(404, "no version " + version + " of " + id);
                    v.downloads++;
                    return Results.Bytes(v.archive, "application/zip");
                }
            });

            app.MapGet("/api/packages/{id}/{version}/image", (string id, string version) =>
            {
                lock (_lock)
                {
                    var v = Find(id, version);
                    return v?.image == null ? Error(404, "no image") : Results.Bytes(v.image, "image/png");
                }
            });

            app.MapPost("/api/packages/{id}/rating", async (string id, HttpRequest req) =>
            {
                var u = Caller(req);
                if (u == null) return Error(401, "sign in to rate");
                int stars;
                try { stars = JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync())?["stars"]?.GetValue<int>() ?? 0; }
                catch (Exception) { stars = 0; }
                if (stars < 1 || stars > 5) return Error(400, "stars must be 1 to 5");
                lock (_lock)
                {
                    if (!_versions.Any(v => v.id == id)) return Error(404, "no package " + id);
                    if (!_ratings.TryGetValue(id, out var r)) _ratings[id] = r = new Dictionary<string, int>();
                    r[u.username] = stars;
                    return Results.Json(new { avg = (float)r.Values.Average(), count = r.Count, mine = stars });
                }
            });

            app.MapPost("/api/packages", async (HttpRequest req) =>
            {
                var u = Caller(req);
                if (u == null) return Error(401, "unknown or missing upload token");
                if (!req.HasFormContentType) return Error(400, "expected a multipart upload");
                var form = await req.ReadFormAsync();
                var file = form.Files["file"];
                if (file == null) return Error(400, "no package file");
                var archive = await ReadAll(file);
                JsonNode manifest;
                try
                {
                    using var zip = new ZipArchive(new MemoryStream(archive), ZipArchiveMode.Read);
                    var entry = zip.GetEntry("manifest.json");
                    using var s = entry?.Open();
                    manifest = s == null ? null : JsonNode.Parse(s);
                }
                catch (Exception) { manifest = null; }
                string id = (string)manifest?["id"], version = (string)manifest?["version"];
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(version)) return Error(400, "the archive has no readable manifest.json with an id and version");
                var image = form.Files["image"] is IFormFile img ? await ReadAll(img) : null;
                lock (_lock)
                {
                    var owner = _versions.FirstOrDefault(v => v.id == id)?.owner;
                    if (owner != null && owner != u.username) return Error(403, id + " belongs to another user");
                    if (Find(id, version) != null) return Error(409, id + " " + version + " is already published; bump the version");
                    _versions.Add(new Version
                    {
                        id = id, version = version, name = (string)manifest["name"] ?? id, description = (string)manifest["description"] ?? "",
                        category = (string)manifest["category"] ?? "other", sourceNamespace = (string)manifest["sourceNamespace"],
                        owner = u.username, createdAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        archiveSha = Convert.ToHexStringLower(SHA256.HashData(archive)), manifest = manifest, archive = archive, image = image,
                    });
                }
                return Results.Json(new { status = "approved", note = "published as " + id + " " + version, scanFlags = new object[0] }, statusCode: 201);
            });

            app.MapGet("/api/my/packages", (HttpRequest req) =>
            {
                var u = Caller(req);
                if (u == null) return Error(401, "unknown or missing upload token");
                lock (_lock)
                    return Results.Json(new
                    {
                        packages = Packages().Where(g => g.First().owner == u.username)
                            .SelectMany(g => g.OrderByDescending(v => v.version, VersionOrder))
                            .Select(v => new { v.id, v.version, v.name, v.description, status = "approved", v.createdAt, v.archiveSha, signature = (string)null, v.downloads })
                            .ToList()
                    });
            });

            app.MapDelete("/api/packages/{id}", (string id, HttpRequest req) =>
            {
                var u = Caller(req);
                if (u == null) return Error(401, "unknown or missing upload token");
                lock (_lock)
                {
                    var owner = _versions.FirstOrDefault(v => v.id == id)?.owner;
                    if (owner == null) return Error(404, "no package " + id);
                    if (owner != u.username) return Error(403, id + " belongs to another user");
                    _versions.RemoveAll(v => v.id == id);
                    _ratings.Remove(id);
                    return Results.Json(new { deleted = id });
                }
            });
        }

        static async System.Threading.Tasks.Task<byte[]> ReadAll(IFormFile f)
        {
            using var ms = new MemoryStream();
            await f.CopyToAsync(ms);
            return ms.ToArray();
        }
    }
}
