namespace SignPDF;

// Stream wrapper that reports the highest byte position reached (reads and writes combined). It doesn't buffer or
// change the data flow: every call is forwarded to the inner stream, and the callback is raised only when the
// position has moved past the previous maximum.
internal sealed class ProgressStream : System.IO.Stream
{
    private System.IO.Stream _inner;
    private System.Action<System.Int64>? _reached;
    private System.Int64 _max;

    public ProgressStream(System.IO.Stream inner,
                          System.Action<System.Int64> reached)
    {
        _inner = inner;
        _reached = reached;
    }

    /// <summary>
    /// Runs after every read and write, so seeking back and rewriting never reports a lower value;
    /// the callback sees only strictly rising positions.
    /// </summary>
    private void Report()
    {
        System.Int64 position = _inner.Position;
        // On an unseekable inner stream, reading Position throws, so this wrapper is only usable
        // over streams that can report their position.
        if (position <= _max) return;
        _max = position;
        _reached(position);
    }

    public override System.Int32 Read(System.Byte[] buffer, System.Int32 offset, System.Int32 count)
    {
        // The position is read after the forwarded call, so the reported value includes the bytes
        // just read or written.
        System.Int32 read = _inner.Read(buffer, offset, count);
        Report();
        return read;
    }

    public override void Write(System.Byte[] buffer, System.Int32 offset, System.Int32 count)
    {
        _inner.Write(buffer, offset, count);
        Report();
    }

    public override System.Boolean CanRead => _inner.CanRead;
    public override System.Boolean CanSeek => _inner.CanSeek;
    public override System.Boolean CanWrite => _inner.CanWrite;
    public override System.Int64 Length => _inner.Length;

    public override System.Int64 Position
    {
        get => _inner.Position;
        set => _inner.Position = value;
    }

    public override void Flush() => _inner.Flush();
    public override System.Int64 Seek(System.Int64 offset, System.IO.SeekOrigin origin) => _inner.Seek(offset, origin);
    public override void SetLength(System.Int64 value) => _inner.SetLength(value);

    protected override void Dispose(System.Boolean disposing)
    {
        // The inner stream is owned: disposing the wrapper disposes it too.
        if (disposing) _inner.Dispose();
        base.Dispose(disposing);
    }
}
