// Stand-in of the game's server: serves content/ by path (a folder as a zip, i.e. an AssetBundle), the server time, and IAP validators that always refuse.
using System.IO.Compression;

var _app = BookServerApp.Start(args.Length > 1 && args[0] == "--urls" ? args[1] : "http://127.0.0.1:5080");
Console.WriteLine("BookServer stand-in listening on " + string.Join(", ", _app.Urls));
_app.WaitForShutdown();

public static class BookServerApp
{
    // the server's clock; tests may move it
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
                return Results.File(_full);
            if (!Directory.Exists(_full))
                return Results.NotFound();
            var _zip_data = new MemoryStream();
            ZipFile.CreateFromDirectory(_full, _zip_data);
            return Results.File(_zip_data.ToArray(), "application/zip");
        });
        _app.StartAsync().Wait();
        return _app;
    }
}
