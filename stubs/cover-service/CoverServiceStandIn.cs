// Stand-in for the public Deezer API that CoverArtLookupService asks for covers. It answers, on
// 127.0.0.1, the three calls the class makes, from a folder of images:
//   GET /track/isrc:{ISRC}   -> the album of "{ISRC}.jpg|png", or Deezer's "no data" error
//   GET /search?q=artist:"A" track:"T" -> the album of "A - T.jpg|png", or an empty list
//   GET /image/{file}        -> the image bytes
// Point the class at it with the environment variable ZALREDOR_COVER_SERVICE_URL.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZalreDor.Stubs.CoverService;

public sealed class CoverServiceStandIn : IDisposable
{
    private readonly string _imageFolder;
    private readonly HttpListener _listener = new();
    private readonly Task _loop;

    public CoverServiceStandIn(string imageFolder)
    {
        _imageFolder = imageFolder;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseAddress = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseAddress);
        _listener.Start();
        _loop = Task.Run(ServeAsync);
    }

    public string BaseAddress { get; }

    public void Dispose()
    {
        _listener.Close();
        try { _loop.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            using var response = context.Response;
            var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);
            if (path.StartsWith("/image/", StringComparison.Ordinal) && FindImage(Path.GetFileNameWithoutExtension(path[7..])) is { } image)
            {
                response.ContentType = image.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg";
                var bytes = await File.ReadAllBytesAsync(image);
                await response.OutputStream.WriteAsync(bytes);
                continue;
            }

            object answer;
            if (path.StartsWith("/track/isrc:", StringComparison.Ordinal))
            {
                var album = Album(path["/track/isrc:".Length..]);
                answer = album is null ? new { error = new { type = "DataException", message = "no data", code = 800 } } : new { id = 1, album };
            }
            else if (path == "/search")
            {
                var query = context.Request.QueryString["q"] ?? string.Empty;
                string Field(string name) => Regex.Match(query, name + ":\"([^\"]*)\"").Groups[1].Value;
                // Only an exact, case-insensitive match of "artist - track" against an image name
                // is found, unlike Deezer's search, which also returns approximate matches. Other
                // query terms are ignored.
                var album = Album(Field("artist") + " - " + Field("track"));
                answer = album is null
                    ? new { data = Array.Empty<object>(), total = 0 }
                    : new { data = new object[] { new { title = Field("track"), artist = new { name = Field("artist") }, album } }, total = 1 };
            }
            else
            {
                response.StatusCode = 404;
                continue;
            }

            response.ContentType = "application/json";
            await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer)));
        }
    }

    private object? Album(string name) => FindImage(name) is { } image
        ? new { title = name, cover_xl = BaseAddress + "image/" + Uri.EscapeDataString(Path.GetFileName(image)) }
        : null;

    private string? FindImage(string name) => Directory.EnumerateFiles(_imageFolder)
        .FirstOrDefault(file => string.Equals(Path.GetFileNameWithoutExtension(file), name, StringComparison.OrdinalIgnoreCase));
}
