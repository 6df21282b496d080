namespace SignPDF.Host;

/// <summary>
/// Pushes live code state to the UI. Every change event of the workspace that affects
/// state or document gets gathered for a few milliseconds and goes out as exactly one
/// state/doc event.
/// </summary>
internal sealed class StatePublisher : IDisposable
{
    private readonly Bridge _bridge;
    private readonly Workspace _ws;
    private readonly Snapshot _snap;
    /// <summary>
    /// 40 ms gathering window; it runs on the UI thread, so Tick and the change handlers never
    /// overlap.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 40 };
    private bool _docDirty;

    public StatePublisher(Bridge bridge, Workspace ws, Snapshot snap)
    {
        _bridge = bridge; _ws = ws; _snap = snap;
        _timer.Tick += (_, _) => Flush();
        ws.Changed += it =>
        {
            // Only changes to the watched document or global changes (null item) resend the
            // detail; other items just refresh state.
            if (it == null || ReferenceEquals(it, _snap.Current)) _docDirty = true;
            Schedule();
        };
        ws.Changed += it =>
        {
            // A global change may have removed the watched document; dropping it here makes the
            // next flush send a null doc.
            if (it == null && _snap.Current != null && !ws.Items.Contains(_snap.Current))
                _snap.Current = null;
        };
        ws.SlotsChanged += () => { _docDirty = true; Schedule(); };
        ws.BusyChanged += _ => Schedule();
        // Notices go straight to the UI.
        ws.Notice += (text, kind) => bridge.Emit("notice", new { text, kind });
    }

    public void Watch(PdfItem it)
    {
        // Sends at once instead of waiting for the timer, so a newly opened document shows without
        // delay.
        _snap.Current = it; _ws.Current = it; _docDirty = true; Flush();
    }

    /// <summary>
    /// Starting only while stopped keeps a steady stream of changes from pushing the flush back
    /// forever.
    /// </summary>
    public void Schedule() { if (!_timer.Enabled) _timer.Start(); }

    public void Flush()
    {
        // Stopped first so a flush called directly also cancels the pending one.
        _timer.Stop();
        _bridge.Emit("state", _snap.State());
        if (_docDirty)
        {
            _docDirty = false;
            // Send the watched document only while it really exists — otherwise a null
            // that resets the view.
            if (_snap.Current is { } it && _ws.Items.Contains(it)) _bridge.Emit("doc", _snap.Detail(it));
            else _bridge.Emit("doc", null);
        }
    }

    public void Dispose() => _timer.Dispose();
}
