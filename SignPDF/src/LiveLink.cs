using System.Net.WebSockets;
using System.Text.Json.Nodes;

namespace SignPDF;

/// <summary>
/// The push channel at <see cref="CloudConfig.LiveUrl"/>: while the account has access, a web socket
/// signed in with the ID token; each message <c>{"cloud": "…"}</c> says what changed in the cloud.
/// Quiet when unreachable: it tries again every 30 seconds.
/// </summary>
internal static class LiveLink
{
    /// <summary>Raised on the UI thread (the thread that started the link) with the kind of change.</summary>
    public static event Action<string>? Cloud;

    private static CancellationTokenSource? _run;
    private static SynchronizationContext? _ui;

    public static void Start()
    {
        Stop();
        _ui = SynchronizationContext.Current;
        var run = _run = new CancellationTokenSource();
        _ = RunAsync(run.Token);
    }

    public static void Stop()
    {
        _run?.Cancel();
        _run = null;
    }

    private static async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var token = await Account.TokenAsync();
                using var ws = new ClientWebSocket();
                await ws.ConnectAsync(new Uri(CloudConfig.LiveUrl + "?token=" + Uri.EscapeDataString(token)), ct);
                var buf = new byte[16384];
                while (ws.State == WebSocketState.Open)
                {
                    using var message = new MemoryStream();
                    WebSocketReceiveResult r;
                    do
                    {
                        r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
                        message.Write(buf, 0, r.Count);
                    } while (!r.EndOfMessage);
                    if (r.MessageType == WebSocketMessageType.Close) break;

                    if (JsonNode.Parse(message.ToArray())?["cloud"]?.GetValue<string>() is { } what)
                    {
                        if (_ui is null) Cloud?.Invoke(what);
                        else _ui.Post(_ => Cloud?.Invoke(what), null);
                    }
                }
            }
            catch
            {
                // No connection, a refused token or a bad message: the link waits and tries again.
            }

            try { await Task.Delay(TimeSpan.FromSeconds(30), ct); }
            catch (OperationCanceledException) { return; }
        }
    }
}
