// Stand-in: the Microsoft.Web.WebView2.WinForms control MainWindow hosts. It draws no page (there is no browser
// engine here); it holds the CoreWebView2 whose page side travels over stdin and stdout (see CoreWebView2.cs).
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public CoreWebView2? CoreWebView2 { get; private set; }

        /// <summary>Creates the view's CoreWebView2 once; its events are raised on this (the UI) thread.</summary>
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            environment ??= await CoreWebView2Environment.CreateAsync();
            if (CoreWebView2 != null) return;
            CoreWebView2 = new CoreWebView2(environment, SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext());
            CoreWebView2.NavigationCompleted += (_, _) => Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, "WebView2 stand-in: the page talks over standard input and output.\n" +
                (CoreWebView2?.Source ?? "no view yet"), Font, new Point(12, 60), Color.DimGray);
        }
    }
}
