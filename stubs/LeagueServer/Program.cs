// Stands in for the league server and its sign-in service: starts the local server, its health check, images and update files.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using LeagueServer;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
Store.Root = Path.GetFullPath(builder.Configuration["data"] ?? throw new ArgumentException("usage: --urls http://127.0.0.1:5080 --data <folder>"));
Store.PageSize = int.Parse(builder.Configuration["page-size"] ?? "20");
Auth.AccessSeconds = int.Parse(builder.Configuration["access-seconds"] ?? "3600");
var app = builder.Build();
app.MapGet("/api/health", () => Store.J(new JsonObject { ["status"] = "ok" }));
Drafts.Map(app); Auth.Map(app); BidRooms.Map(app); MapDrafts.Map(app);
// The release folder holds version.txt and the files of that version; sizes and lowercase SHA-256 are read from the files.
string[] ReleaseFiles() => Directory.GetFiles(Store.PathOf("release")).Select(Path.GetFileName).Where(n => n != "version.txt").Order(StringComparer.Ordinal).ToArray()!;
string? Version() => File.Exists(Store.PathOf("release", "version.txt")) ? File.ReadAllText(Store.PathOf("release", "version.txt")).Trim() : null;
app.MapGet("/mods/quavonor/latest.json", () => Version() is not { } version ? Store.E(404, "not_found") : Store.J(new JsonObject {
	["version"] = version,
	["files"] = new JsonArray(ReleaseFiles().Select(n => (JsonNode)new JsonObject { ["name"] = n, ["size"] = new FileInfo(Store.PathOf("release", n)).Length,
		["sha256"] = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Store.PathOf("release", n)))) }).ToArray()) }));
app.MapGet("/mods/quavonor/{version}/{name}", (string version, string name) => version == Version() && ReleaseFiles().Contains(name)
	? Results.File(File.ReadAllBytes(Store.PathOf("release", name)), "application/octet-stream") : Store.E(404, "not_found"));
// Any other GET of an image path (/system/..., asset imageUrl) is answered with the PNG of the same file name from images/, else images/blank.png.
app.Map("/{**path}", (HttpContext c) => {
	var name = Path.GetFileName(c.Request.Path.Value ?? "");
	if (!HttpMethods.IsGet(c.Request.Method) || Path.GetExtension(name).ToLowerInvariant() is not (".png" or ".webp" or ".jpg" or ".jpeg")) return Store.E(404, "not_found");
	var file = new[] { name, Path.ChangeExtension(name, ".png"), "blank.png" }.Select(n => Store.PathOf("images", n)).FirstOrDefault(File.Exists);
	return file is null ? Store.E(404, "not_found") : Results.File(File.ReadAllBytes(file), file.EndsWith(".png") ? "image/png" : "image/jpeg");
});
app.Run();
