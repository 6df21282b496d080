using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Web.WebView2.Core;

namespace SignPDF.Host;

/// <summary>
/// The two-way link with the interface. The interface sends a message, the host
/// answers with a result or an error, keyed by whatever "id" the interface attached.
/// </summary>
internal sealed class Bridge
{
    /// <summary>A call from the interface: its parameters and the files attached to it.</summary>
    public sealed record Call(JsonElement Params, IReadOnlyList<string> Files);

    /// <summary>
    /// Shared by outgoing messages and by parameter reading, so both sides use the same camelCase
    /// names and enum text; null members are left out of what is sent.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    private readonly CoreWebView2 _web;
    private readonly Func<bool> _accessOk;
    /// <summary>
    /// Ordinal keys: command names must match exactly, case included.
    /// </summary>
    private readonly Dictionary<string, Func<Call, Task<object?>>> _methods = new(StringComparer.Ordinal);

    public Bridge(CoreWebView2 web, Func<bool> accessOk)
    {
        _web = web;
        _accessOk = accessOk;
        _web.WebMessageReceived += OnMessage;
    }

    /// <summary>Registers the action <paramref name="method"/>.</summary>
    public void On(string method, Func<Call, Task<object?>> handler) => _methods[method] = handler;
    /// <summary>
    /// Wraps a synchronous handler so every registered command can be awaited the same way.
    /// </summary>
    public void On(string method, Func<Call, object?> handler) => _methods[method] = c => Task.FromResult(handler(c));
    public void On(string method, Action<Call> handler) => _methods[method] = c => { handler(c); return Task.FromResult<object?>(null); };

    /// <summary>Sends an unsolicited change notification to the interface.</summary>
    public void Emit(string name, object? data) => Post(new { emit = name, data });

    private void Post(object message)
    {
        // The view can be gone or closing while events still fire; a message that can't be posted
        // is dropped instead of crashing the caller.
        try { _web.PostWebMessageAsJson(JsonSerializer.Serialize(message, Json)); }
        catch (Exception e) when (e is ObjectDisposedException or InvalidOperationException) { }
    }

    /// <summary>
    /// The only commands usable while the account hasn't been verified: account, update,
    /// window chrome, and opening the online manual.
    /// </summary>
    private static bool OpenWithoutAccess(string method)
        => method is "app.ready" or "app.version" or "app.openUrl"
           || method.StartsWith("window.", StringComparison.Ordinal)
           || method.StartsWith("access.", StringComparison.Ordinal)
           || method.StartsWith("update.", StringComparison.Ordinal);

    /// <summary>
    /// Only pages from this app's own folder may talk to the host. The interface never
    /// navigates to outside websites, and an outside page reaching this channel could
    /// draw a fake access notice over the sign-in box to fish for a password.
    /// </summary>
    private static bool FromTheApp(string source) => source.StartsWith(AppOrigin.Root, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// async void because it is an event handler; every exception is caught inside, since one
    /// escaping here would end the process.
    /// </summary>
    private async void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from any other origin are ignored without an answer.
        if (!FromTheApp(e.Source)) return;
        string? id = null;
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;
            // A message without an id still runs, but gets no reply of any kind, not even an
            // error.
            id = root.TryGetProperty("id", out var i) ? i.GetString() : null;
            string method = root.GetProperty("method").GetString() ?? "";
            // Cloned because the document is disposed when this block ends, while the handler may
            // still read the parameters after an await.
            var parameters = root.TryGetProperty("params", out var p) ? p.Clone() : default;
            var files = new List<string>();
            foreach (var o in e.AdditionalObjects ?? Array.Empty<object>())
                if (o is CoreWebView2File f && !string.IsNullOrEmpty(f.Path)) files.Add(f.Path);

            // The command is looked up before access is checked, so an unknown name is reported as
            // unknown even before verification.
            if (!_methods.TryGetValue(method, out var handler))
                throw new BridgeException(L.T("Unknown command: {0}", method));

            if (!OpenWithoutAccess(method) && !_accessOk())
                throw new BridgeException(L.T("The account hasn't been verified."));

            // A handler returning a null task counts as a null result.
            object? result = handler(new Call(parameters, files)) is { } task ? await task : null;
            if (id != null) Post(new { id, ok = true, result });
        }
        catch (Exception ex)
        {
            // Messages the host wrote itself are passed through as they stand; any other exception
            // is turned into a friendly text first.
            string reason = ex is BridgeException ? ex.Message : Workspace.Friendly(ex);
            if (id != null) Post(new { id, ok = false, error = reason });
        }
    }
}

internal static class CallParams
{
    /// <summary>
    /// A missing property and an explicit JSON null are treated alike, and so is a params value
    /// that isn't an object.
    /// </summary>
    private static JsonElement? Get(Bridge.Call c, string name)
        => c.Params.ValueKind == JsonValueKind.Object
           && c.Params.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null
            ? v : null;

    public static string Str(this Bridge.Call c, string name)
        => Get(c, name)?.GetString() ?? throw new BridgeException(L.T("\"{0}\" is missing.", name));

    public static string? StrOr(this Bridge.Call c, string name) => Get(c, name)?.GetString();

    /// <summary>
    /// Unlike Int, a value of the wrong kind falls back here instead of throwing.
    /// </summary>
    public static int IntOr(this Bridge.Call c, string name, int fallback)
        => Get(c, name) is { ValueKind: JsonValueKind.Number } v ? v.GetInt32() : fallback;

    public static int Int(this Bridge.Call c, string name)
        => Get(c, name) is { } v ? v.GetInt32() : throw new BridgeException(L.T("\"{0}\" is missing.", name));

    public static float Float(this Bridge.Call c, string name)
        => Get(c, name) is { } v ? v.GetSingle() : throw new BridgeException(L.T("\"{0}\" is missing.", name));

    public static bool Bool(this Bridge.Call c, string name, bool fallback = false)
        => Get(c, name) is { } v ? v.GetBoolean() : fallback;

    public static T? ObjOr<T>(this Bridge.Call c, string name) where T : class
        => Get(c, name) is { } v ? JsonSerializer.Deserialize<T>(v, Bridge.Json) : null;

    public static T Obj<T>(this Bridge.Call c, string name)
        => Get(c, name) is { } v ? JsonSerializer.Deserialize<T>(v, Bridge.Json)! : throw new BridgeException(L.T("\"{0}\" is missing.", name));
}
