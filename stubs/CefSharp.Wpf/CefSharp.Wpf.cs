// Stand-in for CefSharp's WPF browser control (assembly CefSharp.Wpf), which is not served as a
// package here. It holds only the members ObdaRel (003) uses, so that 003 builds; it renders
// nothing and loads nothing: LoadUrl and LoadHtml only set Address, and LoadError is never raised.
using System;
using System.Text;
using System.Windows.Controls;

namespace CefSharp
{
    public interface IWebBrowser
    {
        void LoadUrl(string url);
    }

    public interface IBrowser { }
    public interface IFrame { }
    public interface IContextMenuParams { }
    public interface IRunContextMenuCallback { }

    public interface IMenuModel
    {
        bool Clear();
    }

    public enum CefMenuCommand
    {
        NotFound = -1,
    }

    [Flags]
    public enum CefEventFlags
    {
        None = 0,
    }

    public enum CefErrorCode
    {
        None = 0,
        Failed = -2,
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
        bool OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);
        void OnContextMenuDismissed(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame);
        bool RunContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }

    public class LoadErrorEventArgs : EventArgs
    {
        public LoadErrorEventArgs(CefErrorCode errorCode, string errorText)
        {
            ErrorCode = errorCode;
            ErrorText = errorText;
        }

        public CefErrorCode ErrorCode { get; }
        public string ErrorText { get; }
    }

    public static class WebBrowserExtensions
    {
        /// <summary>Loads the HTML as a data: URL, as CefSharp does.</summary>
        public static void LoadHtml(this IWebBrowser browser, string html)
        {
            browser.LoadUrl("data:text/html;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(html)));
        }
    }
}

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        public string Address { get; set; }
        public IContextMenuHandler MenuHandler { get; set; }

#pragma warning disable 67 // nothing is loaded here, so no load can fail
        public event EventHandler<LoadErrorEventArgs> LoadError;
#pragma warning restore 67

        public void LoadUrl(string url)
        {
            Address = url;
        }
    }
}
