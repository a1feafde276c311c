using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace LORSAVAN
{
    /// <summary>
    /// The page's window.external: what the page posts reaches the window's ScriptNotify.
    /// </summary>
    [ComVisible(true)]
    public class ScriptingContext
    {
        private readonly FWWindow m_window;

        public ScriptingContext(FWWindow a_window)
        {
            m_window = a_window;
        }

        public void ScriptNotify(string a_message)
        {
            m_window.ScriptNotify(a_message);
        }
    }

    /// <summary>
    /// Host settings of the page's browser: with the context menu disabled, each loaded page
    /// has its context menu turned off.
    /// </summary>
    public class WebBrowserHostUIHandler
    {
        private readonly WebBrowser m_browser;

        public WebBrowserHostUIHandler(WebBrowser a_browser)
        {
            m_browser = a_browser;
            IsWebBrowserContextMenuEnabled = true;
            m_browser.LoadCompleted += OnLoadCompleted;
        }

        public bool IsWebBrowserContextMenuEnabled { get; set; }

        private void OnLoadCompleted(object a_sender, NavigationEventArgs a_args)
        {
            if (!IsWebBrowserContextMenuEnabled)
            {
                m_browser.InvokeScript("eval", "document.oncontextmenu = function () { return false; };");
            }
        }
    }
}
