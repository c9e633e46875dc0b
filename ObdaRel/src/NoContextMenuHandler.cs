/*
 * Suppresses the menu by removing every item from the model before it is shown, and leaves command
 * handling and menu running to CefSharp's defaults.
 */
using CefSharp;

namespace ObdaRel
{
    /// <summary>
    /// Shows no context menu on right-click in the web page.
    /// </summary>
    public class NoContextMenuHandler : IContextMenuHandler
    {
        public void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
            // With an empty model, Chromium has nothing to show, so no menu appears.
            model.Clear();
        }

        public bool OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            return false;
        }

        public void OnContextMenuDismissed(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame)
        {
        }

        /// <summary>
        /// Returning false lets CefSharp run its default menu, which is now empty.
        /// </summary>
        public bool RunContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            return false;
        }
    }
}
