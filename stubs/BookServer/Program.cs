// Stand-in of the game's server: serves content/ by path (a folder as a zip, i.e. an AssetBundle), the server time, and IAP validators that always refuse.
using System.IO.Compression;

string _url = "http://127.0.0.1:5080", _content = null;
for (int i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--urls") _url = args[i + 1];
    else if (args[i] == "--content") _content = args[i + 1];
}
var _app = BookServerApp.Start(_url, _content);
Console.WriteLine("BookServer stand-in listening on " + string.Join(", ", _app.Urls));
_app.WaitForShutdown();

public static class BookServerApp
{
    public static Func<DateTime> Clock = () => DateTime.UtcNow;

    public static WebApplication Start(string _url, string _content_dir = null)
    {
        string _root    = Path.GetFullPath(_content_dir ?? Path.Combine(AppContext.BaseDirectory, "content"));
        var _builder    = WebApplication.CreateSlimBuilder();
        _builder.Logging.ClearProviders();
        _builder.WebHost.UseUrls(_url);
        var _app        = _builder.Build();
        _app.Use(async (_ctx, _next) =>
        {
            await _next();
            var _req = _ctx.Request;
            Console.WriteLine("[BookServer] " + _req.Method + " " + _req.Scheme + "://" + _req.Host + _req.Path + _req.QueryString + " -> " + _ctx.Response.StatusCode);
        });
        _app.MapGet("/servertime", () => Results.Json(new { time = (long)(Clock() - DateTime.UnixEpoch).TotalSeconds }));
        var _refuse     = () => Results.Json(new { result = 0, bid = "", product_id = "", error = "validation refused by the stand-in" });
        _app.MapPost("/composer/itunes-validator.php", _refuse);
        _app.MapPost("/composer/gplay-validator.php", _refuse);
        _app.MapGet("/{**_path}", (string _path) =>
        {
            string _full = Path.GetFullPath(Path.Combine(_root, _path ?? ""));
            if (!_full.StartsWith(_root + Path.DirectorySeparatorChar))
                return Results.NotFound();
            if (File.Exists(_full))
                return Results.File(_full, _full.EndsWith(".json") ? "application/json" : "application/octet-stream");
            if (!Directory.Exists(_full))
                return Results.NotFound();
            var _zip_data = new MemoryStream();
            using (var _zip = new ZipArchive(_zip_data, ZipArchiveMode.Create, true))
                foreach (string _file in Directory.GetFiles(_full, "*", SearchOption.AllDirectories))
                    _zip.CreateEntryFromFile(_file, Path.GetRelativePath(_full, _file).Replace('\\', '/'));
            return Results.File(_zip_data.ToArray(), "application/zip");
        });
        _app.StartAsync().Wait();
        return _app;
    }
}
