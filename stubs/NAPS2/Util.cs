// Stand-in for the scanner SDK's (NAPS2) progress plumbing: only the members ScanService calls.
namespace NAPS2.Util;

public delegate void ProgressCallback(int current, int max);

// Carries a job's progress callback and its cancellation together.
public readonly struct ProgressHandler(ProgressCallback? callback, CancellationToken cancelToken)
{
    public CancellationToken CancelToken => cancelToken;
    public bool IsCancellationRequested => cancelToken.IsCancellationRequested;
    public void Report(int current, int max) => callback?.Invoke(current, max);
}
