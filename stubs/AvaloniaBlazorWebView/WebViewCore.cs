// Part of the AvaloniaBlazorWebView stand-in (see BlazorWebView.cs): the WebViewCore and
// Avalonia.WebView.*.Core types that the desktop shell names, with only the members it calls.
// The Windows and Mac cores are the native views; they are never made here.

namespace WebViewCore
{
    public interface IPlatformWebView : IDisposable
    {
        void Reload();
    }
}

namespace WebViewCore.Enums
{
    public enum UrlRequestStrategy
    {
        OpenInWebView,
        OpenInNewWebView
    }
}

namespace WebViewCore.Events
{
    public class WebViewNewWindowEventArgs : EventArgs
    {
        public Uri Url { get; init; }
        public WebViewCore.Enums.UrlRequestStrategy UrlLoadingStrategy { get; set; }
    }
}

namespace Avalonia.WebView.Windows.Core
{
    public class WebView2Core
    {
        public CoreWebView2 CoreWebView2 { get; }
    }

    public class CoreWebView2
    {
        public string Source { get; }
    }
}

namespace Avalonia.WebView.MacCatalyst.Core
{
    public class MacCatalystWebViewCore
    {
        public WKWebView WebView { get; }
    }

    public class WKWebView
    {
        public NSUrl Url { get; }
    }

    public class NSUrl
    {
        public string Path { get; }
    }
}
