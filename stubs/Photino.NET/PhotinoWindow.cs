// Stand-in for the Photino.NET package's PhotinoWindow: no native window. The page the window would
// show is served on 127.0.0.1 (port from PHOTINO_STANDIN_PORT, default 5180) for a browser to open;
// each GET goes through the registered "app" scheme handler, and a WebSocket carries the web
// messages both ways. Only the members Photino.Blazor and MineTia call are here.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;

namespace Photino.NET;

public class PhotinoWindow
{
    /// <summary>The handler of a custom URL scheme: the response body for a url, and its type.</summary>
    public delegate Stream NetCustomSchemeDelegate(object sender, string scheme, string url, out string contentType);

    // Photino.Blazor's synchronization context reads this field and calls Invoke by reflection.
    private int _managedThreadId;
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Dictionary<string, NetCustomSchemeDelegate> _schemes = new();
    private readonly ConcurrentDictionary<WebSocket, SemaphoreSlim> _sockets = new();
    private HttpListener _http;
    private volatile bool _closed, _awaitingAttach;
    private volatile WebSocket _page;

    public PhotinoWindow(PhotinoWindow parent = null) => _managedThreadId = Environment.CurrentManagedThreadId;

    public event EventHandler<string> WebMessageReceived;

    public string Title { get; private set; } = "";
    public int Width { get; private set; }
    public int Height { get; private set; }
    public int Left { get; private set; }
    public int Top { get; private set; }
    public bool Chromeless { get; private set; }
    public bool Resizable { get; private set; } = true;
    public bool Maximized { get; private set; }
    public bool Minimized { get; private set; }
    public string StartUrl { get; set; }

    public PhotinoWindow SetTitle(string title) { Title = title; return this; }
    public PhotinoWindow SetWidth(int width) { Width = width; return this; }
    public PhotinoWindow SetHeight(int height) { Height = height; return this; }
    public PhotinoWindow SetSize(int width, int height) { Width = width; Height = height; return this; }
    public PhotinoWindow SetLeft(int left) { Left = left; return this; }
    public PhotinoWindow SetTop(int top) { Top = top; return this; }
    public PhotinoWindow SetChromeless(bool chromeless) { Chromeless = chromeless; return this; }
    public PhotinoWindow SetResizable(bool resizable) { Resizable = resizable; return this; }
    public PhotinoWindow SetLogVerbosity(int verbosity) => this;
    public PhotinoWindow SetMaximized(bool maximized) { Maximized = maximized; Log($"maximized={maximized}"); return this; }
    public PhotinoWindow SetMinimized(bool minimized) { Minimized = minimized; Log($"minimized={minimized}"); return this; }
    public PhotinoWindow SetUseOsDefaultLocation(bool useOsDefault) => this;
    public PhotinoWindow SetUseOsDefaultSize(bool useOsDefault) => this;

    public PhotinoWindow RegisterCustomSchemeHandler(string scheme, NetCustomSchemeDelegate handler)
    {
        _schemes[scheme] = handler;
        return this;
    }

    public PhotinoWindow Load(Uri uri) => Load(uri.ToString());
    public PhotinoWindow Load(string path) { StartUrl = path; return this; }

    /// <summary>Runs the action on the window's thread and waits for it.</summary>
    public void Invoke(Action workItem)
    {
        if (Environment.CurrentManagedThreadId == _managedThreadId) { workItem(); return; }
        using var done = new ManualResetEventSlim();
        Exception error = null;
        _queue.Add(() => { try { workItem(); } catch (Exception e) { error = e; } finally { done.Set(); } });
        done.Wait();
        if (error is not null) throw error;
    }

    /// <summary>Sends to the loaded page; with no page connected the message is lost, as in a webview.
    /// Until a newly loaded page has attached its renderer, render batches still in flight from the
    /// previous page's renderer are dropped: the new page has no renderer for them.</summary>
    public void SendWebMessage(string message)
    {
        if (_awaitingAttach)
        {
            if (message.StartsWith("__bwv:[\"RenderBatch\"", StringComparison.Ordinal)) return;
            if (message.Contains("attachWebRenderer", StringComparison.Ordinal)) _awaitingAttach = false;
        }
        if (_page is { } ws && _sockets.TryGetValue(ws, out var gate)) _ = SendAsync(ws, gate, message);
    }

    /// <summary>Serves the page and runs the window's thread until Close.</summary>
    public void WaitForClose()
    {
        _managedThreadId = Environment.CurrentManagedThreadId;
        var port = int.TryParse(Environment.GetEnvironmentVariable("PHOTINO_STANDIN_PORT"), out var p) ? p : 5180;
        _http = new HttpListener();
        _http.Prefixes.Add($"http://127.0.0.1:{port}/");
        _http.Start();
        Console.WriteLine($"[photino stand-in] window \"{Title}\" at http://127.0.0.1:{port}/");
        _ = Task.Run(AcceptLoop);
        foreach (var action in _queue.GetConsumingEnumerable()) action();
        try { _http.Close(); } catch { }
    }

    public void Close()
    {
        if (_closed) return;
        _closed = true;
        Log("closed");
        _queue.CompleteAdding();
    }

    private static void Log(string what) => Console.WriteLine($"[photino stand-in] {what}");

    private async Task AcceptLoop()
    {
        while (!_closed)
        {
            HttpListenerContext ctx;
            try { ctx = await _http.GetContextAsync(); } catch { return; }
            _ = Task.Run(() => ctx.Request.IsWebSocketRequest ? MessagesAsync(ctx) : ServeAsync(ctx));
        }
    }

    /// <summary>Answers a GET through the "app" scheme handler; the start page gets the bridge script.</summary>
    private async Task ServeAsync(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            var start = new Uri(StartUrl ?? "app://localhost/");
            var path = ctx.Request.Url!.AbsolutePath;
            var url = $"{start.Scheme}://{start.Authority}{(path == "/" ? start.AbsolutePath : path)}";
            Stream body = null;
            string type = null;
            if (_schemes.TryGetValue(start.Scheme, out var handler)) body = handler(this, start.Scheme, url, out type);
            if (body is null) { res.StatusCode = 404; return; }
            res.ContentType = type ?? "application/octet-stream";
            using (body)
            {
                if ((type ?? "").StartsWith("text/html"))
                {
                    var html = await new StreamReader(body).ReadToEndAsync();
                    var at = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
                    html = at < 0 ? Bridge + html : html.Insert(at + 6, Bridge);
                    var bytes = Encoding.UTF8.GetBytes(html);
                    await res.OutputStream.WriteAsync(bytes);
                }
                else await body.CopyToAsync(res.OutputStream);
            }
        }
        catch { res.StatusCode = 500; }
        finally { try { res.Close(); } catch { } }
    }

    /// <summary>The page's side of the web messages: window.external over a WebSocket.</summary>
    private const string Bridge = """
        <script>
        (function () {
          var handlers = [], queue = [], ws = new WebSocket('ws://' + location.host + '/_photino');
          ws.onopen = function () { queue.forEach(function (m) { ws.send(m); }); queue = []; };
          ws.onmessage = function (e) { handlers.forEach(function (h) { h(e.data); }); };
          window.external = {
            sendMessage: function (m) { if (ws.readyState === 1) ws.send(m); else queue.push(m); },
            receiveMessage: function (h) { handlers.push(h); }
          };
        })();
        </script>
        """;

    private async Task MessagesAsync(HttpListenerContext ctx)
    {
        var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
        var gate = new SemaphoreSlim(1, 1);
        _sockets[ws] = gate;
        var buf = new byte[64 * 1024];
        var msg = new MemoryStream();
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var r = await ws.ReceiveAsync(buf, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) break;
                msg.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var text = Encoding.UTF8.GetString(msg.ToArray());
                msg.SetLength(0);
                if (_queue.IsAddingCompleted) continue;
                _queue.Add(() =>
                {
                    // A window shows one page: the page that attached last gets the messages.
                    if (text.StartsWith("__bwv:[\"AttachPage\"", StringComparison.Ordinal)) (_page, _awaitingAttach) = (ws, true);
                    WebMessageReceived?.Invoke(this, text);
                });
            }
        }
        catch { }
        finally { _sockets.TryRemove(ws, out _); }
    }

    private static async Task SendAsync(WebSocket ws, SemaphoreSlim gate, string message)
    {
        await gate.WaitAsync();
        try { await ws.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch { }
        finally { gate.Release(); }
    }
}
