// Stand-in: the framework members that net48 lacks and Polyfill doesn't add, which the program calls.
// Each does what the newer framework member does, on what net48 and its packages have.
using System.Collections;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace SignPDF.Net48
{
    public static class Net48Members
    {
        extension(Environment)
        {
            /// <summary>Milliseconds of a monotonic clock, as Environment.TickCount64.</summary>
            public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
        }

        extension(HttpMethod)
        {
            public static HttpMethod Patch => new("PATCH");
        }

        extension(System.IO.Compression.CompressionLevel)
        {
            /// <summary>net48's strongest deflate level.</summary>
            public static System.IO.Compression.CompressionLevel SmallestSize => System.IO.Compression.CompressionLevel.Optimal;
        }

        extension(Application)
        {
            /// <summary>Mono scales the window itself; the mode is accepted as the framework accepts it.</summary>
            public static bool SetHighDpiMode(HighDpiMode mode) => true;
        }

        extension(FolderBrowserDialog d)
        {
            /// <summary>The description is the dialog's only caption here.</summary>
            public bool UseDescriptionForTitle { get => true; set { } }
            /// <summary>The folder the dialog opens in: net48 starts from the selected path.</summary>
            public string InitialDirectory { get => d.SelectedPath; set => d.SelectedPath = value; }
        }

        /// <summary>LINQ over matches: MatchCollection is IEnumerable&lt;Match&gt; from .NET Core 2.0 on.</summary>
        public static IEnumerable<TResult> Select<TResult>(this MatchCollection matches, Func<Match, TResult> selector) =>
            matches.Cast<Match>().Select(selector);
    }
}

namespace System.Windows.Forms
{
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

namespace System.Collections.Generic
{
    /// <summary>Compares objects by identity, as .NET 5's ReferenceEqualityComparer.</summary>
    public sealed class ReferenceEqualityComparer : IEqualityComparer<object?>, IEqualityComparer
    {
        public static ReferenceEqualityComparer Instance { get; } = new();
        private ReferenceEqualityComparer() { }
        public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);
        public int GetHashCode(object? obj) => RuntimeHelpers.GetHashCode(obj!);
    }
}

namespace System.IO.Compression
{
    /// <summary>Brotli as .NET Core's BrotliStream, on BrotliSharpLib.</summary>
    public sealed class BrotliStream : BrotliSharpLib.BrotliStream
    {
        public BrotliStream(Stream stream, CompressionMode mode, bool leaveOpen = false) : base(stream, mode, leaveOpen) { }

        public BrotliStream(Stream stream, CompressionLevel level, bool leaveOpen = false) : base(stream, CompressionMode.Compress, leaveOpen) =>
            SetQuality(level == CompressionLevel.Fastest ? 1 : level == CompressionLevel.NoCompression ? 0 : 11);

        // BrotliSharpLib's Read never returns when asked for less than the whole array (as BinaryReader asks):
        // such reads go through an array of the asked size.
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (offset == 0 && count == buffer.Length) return base.Read(buffer, offset, count);
            var part = new byte[count];
            int n = base.Read(part, 0, count);
            Array.Copy(part, 0, buffer, offset, n);
            return n;
        }
    }
}
