/*
 * Hosts a browser control in a WPF window and links its page script to JSON-RPC services and a
 * native bridge. Page messages arrive through ScriptNotify. They are either handled locally (UI
 * log events, LocalListen) or processed by RenneRa.JsonRpcProcessor, and each reply goes back into
 * the page through its ToFloatWin function on the dispatcher. Construction builds the resolver,
 * bridge and RPC service in parallel, initRpcEssential registers services and URL schemes, and
 * initRpc then loads the index page and queues backgroundThread. FWSemaphore pairs order the
 * startup steps: one thread calls ready() while another blocks in waitReady().
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Linq;
using System.ComponentModel;
using LORSAVANLogger;
using JBusType;
using JBusCore;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace LORSAVAN
{
    /// <summary>
    /// Each instance works under two ids. SessionId is made in init and passed to the handler, the
    /// processor and every managed service created here. m_nativeSessionID comes from the
    /// constructor and is passed to the bridge, the app config and the plugin calls. Empty virtual
    /// members let derived windows add visibility, dialog and close behaviour.
    /// </summary>
    public class FWWindow : Window
    {
        #region Fields

        /// <summary>
        /// Set by initUI. InvokeScript, runScript and the navigation methods call through it, so
        /// they need initUI to have run first.
        /// </summary>
        protected WebBrowser m_web;
        protected Window m_wndw;
        /// <summary>
        /// Filled only in focusWindow, and read by EnableCloseButton and DisableCloseButton, so
        /// those act on this window only after focusWindow has run.
        /// </summary>
        protected IntPtr m_wndwHandle;

        /// <summary>
        /// Released by UIReady at the end of initUI and waited on by waitUIReady, so showIndexPage
        /// cannot navigate before the browser control is attached.
        /// </summary>
        private FWSemaphore syncSDKReady = new FWSemaphore();

        /// <summary>
        /// One stopwatch shared by every sendRPC call. It is restarted and read only while logging
        /// is enabled, and it measures from the request to the start of the reply callback.
        /// </summary>
        private Stopwatch swExecTime = new Stopwatch();

        /// <summary>
        /// ClosingWindow checks these in order. CanClose false cancels the close outright, and
        /// MessageBoxOn true cancels it and signals the message box to close instead.
        /// </summary>
        public bool CanClose = true;
        public bool MessageBoxOn = false;

        /// <summary>
        /// Holds the service objects created in initRpcEssential and backgroundThread for the life
        /// of the window. clone makes another window share this same list instance.
        /// </summary>
        private List<Object> objectCollection = new List<Object>();
        protected RenneRa.FWJsonRpcService m_rpcservice = null;
        /// <summary>
        /// Created at the very end of initRpcEssential. LocalListen, ClosingWindow and
        /// backgroundThread call through it, so they depend on that step having completed.
        /// </summary>
        protected JsonRpcRafInterface m_jsonRpcRaf = null;

        protected bool jBridgeReady;

        /// <summary>
        /// Set by loadIndexPage when the dev marker file reads as the number 1. It selects the
        /// restricted brand config and adds a brand meta tag to a page that is built rather than
        /// read from the cache.
        /// </summary>
        private bool m_hidden = false;

        /// <summary>
        /// While false, ClosingWindow cancels every close request and calls
        /// FWWindow::backtoPreviousApp on the session handler instead.
        /// </summary>
        public bool requestCompleted = false;

        public string m_nativeSessionID = "";

        /// <summary>
        /// Released by onPluginsReady inside backgroundThread, after the bridge has been told, and
        /// waited on by waitForPluginsReady.
        /// </summary>
        private FWSemaphore syncPluginsReady = new FWSemaphore();
        /// <summary>
        /// Set by GetAppDataFolder. initRpcEssential reads its Path for the bridge's sharedFolder
        /// value and passes it to the plugin cache.
        /// </summary>
        private FWStorageFolder AppDataFolder;
        /// <summary>
        /// Released by loadLocalisationAndWait only after the system point is ready. loadIndexPage
        /// waits on it only when no cached page was read.
        /// </summary>
        private FWSemaphore syncLocalisationReady = new FWSemaphore();
        /// <summary>
        /// Released by initStateMachineAndSignal once initStateMachine returns. backgroundThread
        /// waits on it before enabling resource strings and adding the network scheme.
        /// </summary>
        private FWSemaphore syncStateMachineReady = new FWSemaphore();
        /// <summary>
        /// Released midway through MyAboutBoxInit. initRpc, loadLocalisationAndWait and
        /// m_waitSystemPointWaitReady all block on it.
        /// </summary>
        private FWSemaphore m_syncSystemPointReady = new FWSemaphore();
        /// <summary>
        /// Released by tipsReady. initRpc blocks on it before doing anything else, so the second
        /// startup phase cannot start until some caller invokes tipsReady.
        /// </summary>
        private FWSemaphore syncTipsReady = new FWSemaphore();

        /// <summary>
        /// saveIndexPage uses these two together to record the cache URL and the built HTML of the
        /// last index page. navigateIndexURL clears both, so a URL navigation leaves saveIndexPage
        /// nothing to do.
        /// </summary>
        private string lastLoadedURL = "";
        private string lastLoadedHTML = "";

        /// <summary>
        /// Makes installUIHandler attach its handler once per window, although every index
        /// navigation calls it.
        /// </summary>
        private bool m_uiHandlerInstalled = false;
        /// <summary>
        /// Computed from the window's scale in initUI and passed to the RPC service at the same
        /// time. The ZoomRatio setter stores a new value without passing it on.
        /// </summary>
        private int _zoomRatio;
        /// <summary>
        /// Cleared by initUI and set by RestoreUI, and exposed through RestoringUI.
        /// </summary>
        private bool m_restoringUI = false;

        /// <summary>
        /// Backing fields for the public properties below. Their setters are private, so only the
        /// init helpers and clone replace these objects.
        /// </summary>
        private RenneRa.Handler m_JSON;
        private string m_sessionId;
        private UrlResolver m_Resolver;
        private JBusCore.JBusBridge m_jbridge;
        private StateMachine m_statemachine;

        /// <summary>
        /// Win32 entry points. focusWindow uses them to bring the window to the foreground when
        /// another thread owns it, and the close-button methods use them to change an entry in the
        /// system menu.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr ProcessId);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool BringWindowToTop(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, uint nCmdShow);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SetFocus(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int EnableMenuItem(IntPtr hMenu, int uIDEnableItem, int uEnable);

        /// <summary>
        /// Calls init first, and that call blocks until the resolver, the bridge and the RPC
        /// service exist, so later members can rely on them. The thread-pool minimum counts are
        /// only logged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FWWindow (string nativeSessionID)
        {
            m_nativeSessionID = nativeSessionID;

            init ();

            FWLogger.Logger.Performance (LORSAVANLoggerConfig.perfBegin, "", LORSAVANLoggerConfig.loggerName, "FWWindow", 147);
            int wt, pt;
            ThreadPool.GetMinThreads (out wt, out pt);
            FWLogger.Logger.Info ("FWWindow::FWWindow WorkerThread: " + wt + " IOThread: " + pt, "", LORSAVANLoggerConfig.loggerName, "FWWindow", 153);
        }

        /// <summary>
        /// SessionId is assigned before the three tasks start because each of them passes it to
        /// what it builds. Task.WaitAll blocks until all three finish and rethrows any failure as
        /// an AggregateException, which ends construction.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void init ()
        {
            // DateTime.Now.ToString uses the culture's general format, which stops at whole
            // seconds, so two windows created within the same second get equal ids.
            SessionId = DateTime.Now.ToString();
            Task.WaitAll(Task.Run(() => initResolver()), Task.Run(() => initJBridge()), Task.Run(() => initRpcService()));
        }

        /// <summary>
        /// Disable script error message box
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void disableScriptErrors(WebBrowser wb, bool disable)
        {
            try
            {
                // The WPF WebBrowser keeps its ActiveX browser in this private field, and
                // reflection reaches it so that its Silent property can be set. If the field is
                // absent, the method returns without any effect.
                FieldInfo fiComWebBrowser = typeof(WebBrowser).GetField("_axIWebBrowser2",
                    BindingFlags.Instance | BindingFlags.NonPublic);

                if (fiComWebBrowser == null)
                {
                    return;
                }

                object objComWebBrowser = fiComWebBrowser.GetValue(wb);
                // The ActiveX object is not created until the browser first navigates, so the same
                // call is registered on Navigated and tried again then.
                if (objComWebBrowser == null)
                {
                    wb.Navigated += delegate { disableScriptErrors(wb, disable); };
                    return;
                }

                // Setting Silent on the browser object stops it from showing script error dialogs.
                // Any reflection failure is swallowed by the empty catch.
                objComWebBrowser.GetType().InvokeMember("Silent",
                    BindingFlags.SetProperty, null, objComWebBrowser, new object[] { disable });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Attaches the browser and window, passes the window scale to the RPC service, and exposes
        /// a ScriptingContext to page script through window.external. Only then does it release
        /// waitUIReady, so showIndexPage never runs against a browser control that has not been
        /// set.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void initUI(WebBrowser a_web, Window a_window)
        {
            m_web = a_web;
            m_restoringUI = false;
            m_wndw = a_window;
            _zoomRatio = WindowHelper.CheckScale(a_window);
            m_rpcservice.setZoomRatio(_zoomRatio);

            m_web.AllowDrop = false;

            disableScriptErrors(m_web, true);
            m_web.ObjectForScripting = new ScriptingContext(this);
            // Notify UI Ready
            UIReady();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnableCloseButton()
        {
            // Changes the close entry of the window's system menu. The two close-button methods
            // differ only in the last EnableMenuItem argument: 0 here and 1 in DisableCloseButton.
            IntPtr hMenu = GetSystemMenu(m_wndwHandle, false);
            EnableMenuItem(hMenu, 0xF060, 0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DisableCloseButton()
        {
            IntPtr hMenu = GetSystemMenu(m_wndwHandle, false);
            EnableMenuItem(hMenu, 0xF060, 1);
        }

        /// <summary>
        /// Treats newHeight as client height: it adds the caption height and two horizontal resize
        /// borders, then centres the window vertically in the work area. Example: work area 1040,
        /// caption 23 and border 4 with newHeight 500 give a height of 531 and Top (1040-531)/2 =
        /// 254.5. A container taller than the work area gets a negative Top. The work runs
        /// synchronously through the dispatcher, and the method always returns true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool changeWindowInternalHeight(int newHeight)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                double workArea = SystemParameters.WorkArea.Height;
                FrameworkElement tmpWin = m_wndw;
                double extraHeight = SystemParameters.WindowCaptionHeight + (SystemParameters.ResizeFrameHorizontalBorderHeight * 2);
                double containerHeight = newHeight + extraHeight;
                double screenTop = (workArea - containerHeight) / 2;

                tmpWin.Height = containerHeight;
                m_wndw.Top = screenTop;
            }));
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UIReady()
        {
            syncSDKReady.ready();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void waitUIReady()
        {
            FWLogger.Logger.Performance(LORSAVANLoggerConfig.perfBegin, "", LORSAVANLoggerConfig.loggerName, "FWWindow", 256);
            syncSDKReady.waitReady();
            FWLogger.Logger.Performance(LORSAVANLoggerConfig.perfEnd, "", LORSAVANLoggerConfig.loggerName, "FWWindow", 258);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private Task getSharedFolder()
        {
            Action<object> work = new Action<object>(loadCommonAPIPath);

            return new Task (work, "");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool LocalListen(string a_event)
        {
                try
                {
                    if (m_jsonRpcRaf.getNamespace() == "fw")
                    {
                        JSON.JCallAsync("LocalListen", a_event, "fw", a_event);
                    }
                    else { JSON.JCallAsync("LocalListen", a_event, "pb", a_event); }
                }
                catch (Exception)
                {
                    return false;
                }

                return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ScriptNotify(string a_str)
        {
            sendRPC(a_str);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InvokeScript(string[] a_str)
        {
            m_web.InvokeScript("ToFloatWin", (object[])a_str);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool LocalUIEvent(string a_message)
        {
            // Only the text before the first @content is searched, so an event name that appears
            // inside the content does not trigger local handling. A message without @content is
            // never handled here.
            int idx = a_message.IndexOf("@content");
            if (idx != -1 && a_message.Substring(0, idx).IndexOf("FWUIEvent") != -1)
            {
                JBusType.json jsonReq = JBusType.json.parse(a_message);
                JBusType.json jsonContent = new JBusType.json(JBusType.json_t.Object);
                jsonContent["jsonrpc"] = (JBusType.json)"2.0";
                JBusType.json content = jsonReq["@content"];
                // The length of the content array selects the format. One element is a method name
                // logged at Info. Three elements are a level, a method and a parameter string. Any
                // other length logs the whole raw message at Info.
                switch (content.Count())
                {
                    case 1:
                        {
                            jsonContent["method"] = jsonReq["@content"][0];
                            FWLogger.Logger.Info(jsonContent.asJSON(), "", LORSAVANLoggerConfig.loggerName, "FWWindow", 375);
                        }
                        break;
                    case 3:
                        {
                            jsonContent["method"] = jsonReq["@content"][1];
                            string param = (string)jsonReq["@content"][2];
                            // An empty parameter string leaves params out of the logged entry.
                            if (param.Length > 0)
                            {
                                jsonContent["params"] = (JBusType.json)param;
                            }

                            JBusType.json ce = jsonReq["@content"][0];
                            // The first element is turned into text and parsed as an integer log
                            // level. Text that does not parse, or a value outside the listed
                            // levels, is logged at Info. Example: ["x","click","a=1"] fails the
                            // parse and logs method click with params a=1 at Info.
                            int llevel = 0;
                            if (int.TryParse(((object)ce.asObject()).ToString(), out llevel))
                            {
                                FWLogger.LogLevel logLevel = (FWLogger.LogLevel)llevel;
                                switch (logLevel)
                                {
                                    case FWLogger.LogLevel.Error:
                                        FWLogger.Logger.Error(jsonContent.asJSON(), "", LORSAVANLoggerConfig.loggerName, "FWWindow", 391);
                                        break;
                                    case FWLogger.LogLevel.Warning:
                                        FWLogger.Logger.Warning(jsonContent.asJSON(), "", LORSAVANLoggerConfig.loggerName, "FWWindow", 394);
                                        break;
                                    case FWLogger.LogLevel.Info:
                                        FWLogger.Logger.Info(jsonContent.asJSON(), "", LORSAVANLoggerConfig.loggerName, "FWWindow", 397);
                                        break;
                                    case FWLogger.LogLevel.Debug:
                                        FWLogger.Logger.Debug(jsonContent.asJSON(), "", LORSAVANLoggerConfig.loggerName, "FWWindow", 400);
                                        break;
                                    case FWLogger.LogLevel.Trace:
                                        FWLogger.Logger.TraceLog(jsonContent.asJSON(), "", LORSAVANLoggerConfig.loggerName, "FWWindow", 403);
                                        break;
                                    case FWLogger.LogLevel.Performance:
                                        FWLogger.Logger.Performance(jsonContent.asJSON(), "", LORSAVANLoggerConfig.loggerName, "FWWindow", 406);
                                        break;
                                    case FWLogger.LogLevel.Test:
                                        FWLogger.Logger.Test(jsonContent.asJSON(), "", LORSAVANLoggerConfig.loggerName, "FWWindow", 409);
                                        break;
                                    default:
                                        FWLogger.Logger.Info(jsonContent.asJSON(), "", LORSAVANLoggerConfig.loggerName, "FWWindow", 412);
                                        break;
                                }
                            }
                            else
                            {
                                FWLogger.Logger.Info(jsonContent.asJSON(), "", LORSAVANLoggerConfig.loggerName, "FWWindow", 418);
                            }

                        }
                        break;
                    default:
                        JBusType.json jsonErr = new JBusType.json(JBusType.json_t.Object);
                        jsonErr["method"] = (JBusType.json)("FWUIEvent::Args: " + a_message);
                        jsonErr["jsonrpc"] = (JBusType.json)"2.0";
                        FWLogger.Logger.Info(jsonErr.asJSON(), "", LORSAVANLoggerConfig.loggerName, "FWWindow", 426);
                        break;
                }

                return true;
            }

            // A LocalListen message is handled only when its @method is exactly LocalListen.
            // Otherwise it falls through to the RPC processor.
            if (idx != -1 && a_message.Substring(0, idx).IndexOf("LocalListen") != -1)
            {
                JBusType.json jsonReq = JBusType.json.parse(a_message);
                if ((string)jsonReq["@method"] == "LocalListen")
                {
                    LocalListen((string)jsonReq["@content"][0]);

                    // When needResponse is non-zero, the same request object is sent back to the
                    // page with @method removed and result set to true, as a single JSON string.
                    if ((int)jsonReq["needResponse"] != 0)
                    {
                        jsonReq.Remove("@method");
                        jsonReq["result"] = (JBusType.json)true;
                        string[] req = { jsonReq.stringify(false) };
                        InvokeScript(req);
                    }

                    return true;
                }
            }
            // Everything else, including FWUIEvent or LocalListen text found after @content, goes
            // to the RPC processor.
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void sendRPC(string a_message)
        {
            string jsonReq = a_message;
            if (LocalUIEvent(jsonReq)) return;

            // An empty message makes no call and gets no reply.
            if (string.IsNullOrEmpty(jsonReq))
                return;

            if (FWLogger.Logger.Enabled)
            {
                swExecTime.Restart();
            }

            AsyncCallback ascb = ((IAsyncResult result) =>
            {
                string json = ((RenneRa.JsonRpcStateAsync)result).Result;

                string[] req = { json };

                if (FWLogger.Logger.Enabled)
                {
                    swExecTime.Stop();
                    JBusType.json tjsonContent = new JBusType.json(JBusType.json_t.Object);
                    // When getLogSize returns more than zero, the request and the reply are each
                    // cut to their first 200 characters in the timing entry. Otherwise both are
                    // logged in full. Example: a 350-character reply is logged as its first 200
                    // characters, followed by <remain>.
                    if (FWLogger.Logger.getLogSize() > 0)
                    {
                        tjsonContent["method"] = (JBusType.json)("Req Time:" + swExecTime.ElapsedMilliseconds.ToString().PadLeft(5) + "ms " +
                        jsonReq.Substring(0, jsonReq.Length > 200 ? 200 : jsonReq.Length) +
                        " Res:" + json.Substring(0, json.Length > 200 ? 200 : json.Length) + " <remain>");
                    }
                    else
                    {
                        tjsonContent["method"] = (JBusType.json)("Req Time:" + swExecTime.ElapsedMilliseconds.ToString().PadLeft(5) + "ms " +
                        jsonReq + " Res:" + json + " <remain>");
                    }
                    tjsonContent["jsonrpc"] = (JBusType.json)"2.0";
                    FWLogger.Logger.Info(tjsonContent.asJSON(), "", LORSAVANLoggerConfig.loggerName, "FWWindow", 490);
                }

                // Dispatcher.Invoke holds the callback thread until the page function has
                // returned.
                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action<string[]>(InvokeScript), req);
            });
            RenneRa.JsonRpcStateAsync state = new RenneRa.JsonRpcStateAsync(ascb, null);
            state.JsonRpc = jsonReq;
            RenneRa.JsonRpcProcessor.Process(SessionId, state, null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task runScript(string fn, params string[] args)
        {
            try
            {
                await this.Dispatcher.InvokeAsync(new Action(() => { m_web.InvokeScript(fn, args); }), System.Windows.Threading.DispatcherPriority.Normal);
            }
            catch (Exception exc)
            {
                FWLogger.Logger.Warning(exc.Message, "", LORSAVANLoggerConfig.loggerName, "FWWindow", 527);
            }
        }

        /// <summary>
        /// Base versions of these hooks do nothing. This class calls CancelButton_Click when
        /// scripts are disabled on a restricted build, showHidden before each index navigation, and
        /// CloseWindow once a close is allowed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void setVisible(bool a_visible) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OkButton_Click() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void CancelButton_Click() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void CloseWindow() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void initDiagWindow() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void link(FWWindow fwin) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void setDialogVisible() {  }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void closeDialogWindow() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void bringDialogToFront() {  }

        /// <summary>
        /// The setter only stores the value. Unlike initUI, it does not pass the value on to the
        /// RPC service.
        /// </summary>
        public int ZoomRatio
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this._zoomRatio; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _zoomRatio = value; }
        }

        public bool RestoringUI
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_restoringUI; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_restoringUI = value; }
        }

        /// <summary>
        /// Session handler for js::, fw:: and plugin calls, obtained in initResolver for this
        /// SessionId.
        /// </summary>
        public RenneRa.Handler JSON
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_JSON; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { m_JSON = value; }
        }

        public string SessionId
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_sessionId; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { m_sessionId = value; }
        }

        public UrlResolver Resolver
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_Resolver; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { m_Resolver = value; }
        }

        public JBusCore.JBusBridge JBridge
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_jbridge; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { m_jbridge = value; }
        }
        public StateMachine Statemachine
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_statemachine; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { m_statemachine = value; }
        }

        /// <summary>
        /// Takes over another window's zoom ratio, handler, session id, resolver, bridge, service
        /// list, RPC service and state machine. The service list then becomes one list shared by
        /// both windows. m_nativeSessionID, m_jsonRpcRaf, AppDataFolder and all semaphores stay
        /// this window's own.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void clone(FWWindow fwin)
        {
            ZoomRatio = fwin.ZoomRatio;
            JSON = fwin.JSON;
            SessionId = fwin.SessionId;
            Resolver = fwin.Resolver;
            JBridge = fwin.JBridge;
            objectCollection = fwin.objectCollection;
            m_rpcservice = fwin.m_rpcservice;
            Statemachine = fwin.Statemachine;
            SessionId = fwin.SessionId;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task initStateMachine(bool resetInst = true)
        {
            FWLogger.Logger.Performance(LORSAVANLoggerConfig.perfBegin, "", LORSAVANLoggerConfig.loggerName, "FWWindow", 584);

            if (resetInst)
            {
                m_statemachine = new StateMachine(SessionId, m_nativeSessionID, "StateMachine");
            }

            // Reset Initial values
            m_statemachine.resetState(true);

            // Notify UI: plugins are ready to listen events
            JBridge.JCall("brdg::AllNotificationReady");

            // Reset Initial values
            Task.Run(() => { resetInitialValues(); });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void loadLocalisation()
        {
            FWLogger.Logger.Performance(LORSAVANLoggerConfig.perfBegin, "", LORSAVANLoggerConfig.loggerName, "FWWindow", 603);
            JBridge.JCall("brdg::LoadLocalisationScript");
            FWLogger.Logger.Performance(LORSAVANLoggerConfig.perfEnd, "", LORSAVANLoggerConfig.loggerName, "FWWindow", 605);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void onPluginsReady()
        {
            FWLogger.Logger.Performance(LORSAVANLoggerConfig.perfBegin, "", LORSAVANLoggerConfig.loggerName, "FWWindow", 611);
            JBridge.JCall("brdg::onPluginsReady");
            syncPluginsReady.ready();
            FWLogger.Logger.Performance(LORSAVANLoggerConfig.perfEnd, "", LORSAVANLoggerConfig.loggerName, "FWWindow", 614);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool waitForPluginsReady()
        {
            return syncPluginsReady.waitReady();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool m_waitSystemPointWaitReady()
        {
            FWLogger.Logger.Info("FWWindow::m_waitSystemPointWaitReady try entry", "", LORSAVANLoggerConfig.loggerName, "FWWindow", 630);
            bool ret = m_syncSystemPointReady.waitReady();
            FWLogger.Logger.Info("FWWindow::m_waitSystemPointWaitReady passed", "", LORSAVANLoggerConfig.loggerName, "FWWindow", 632);
            return ret;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool waitForTipsReady()
        {
            return syncTipsReady.waitReady();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void tipsReady()
        {
            syncTipsReady.ready();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void MyAboutBoxInit()
        {
            Dictionary<string, string> SessionIdParam = new Dictionary<string, string>()
                 { { "sessionID", m_nativeSessionID } };

            bool found;

            // The mgmt app is created when it is missing. The mgmt::dispatch calls further down
            // address it.
            found = (bool)JBridge.JCall("brdg::hasApp", "mgmt");
            if (!found)
            {
                JBridge.JCall("brdg::call", "newApp", new Dictionary<string, string>() { { "name", "mgmt" } });
            }

            JBridge.JCall("brdg::call", "addEvent", new Dictionary<string, string>()
                { { "name", "StateMachine" },
                  { "eventName", "createDefaultProgramGroup" },
                  { "sessionID", m_nativeSessionID } });

            JBridge.JCall("brdg::call", "addListener", new Dictionary<string, string>()
                { { "name", "PGCreatorPlugin" },
                  { "sessionID", m_nativeSessionID } });

            JBridge.JCall("brdg::call", "initService", new Dictionary<string, string>()
                { { "name", "PGManager" },
                  { "sessionID", m_nativeSessionID },
                  { "generator", "default" } });

            if (!JBridge.JCall("brdg::hasApp", "AboutBox").asBool())
            {
                JBridge.JCall("brdg::call", "newPlugin", new Dictionary<string, string>()
                    { { "name", "AboutBox" }, { "sessionID", m_nativeSessionID } });
            }

            JBridge.JCall("brdg::call", "initPlugin", new Dictionary<string, string>()
                { { "name", "Tips" } });

            JBridge.JCall("brdg::call", "initEvents", new Dictionary<string, string>()
                { { "name", "EventManager" }, { "sessionID", m_nativeSessionID } });

            JBridge.JCall("brdg::call", "initProcess", new Dictionary<string, string>()
                { { "name", "Process" }, { "sessionID", m_nativeSessionID } });

            // PKGListGet and PGListGet are dispatched through the bridge only when PGManager does
            // not already expose the matching Rpc method.
            found = (bool)JBridge.JCall("brdg::hasMethod", "PGManager::PKGListGetRpc");
            if (!found)
            {
                JBridge.JCall("brdg::dispatch", "PKGListGet", SessionIdParam);
            }

            found = (bool)JBridge.JCall("brdg::hasMethod", "PGManager::PGListGetRpc");
            if (!found)
            {
                JBridge.JCall("brdg::dispatch", "PGListGet", SessionIdParam);
            }

            JBridge.JCall("brdg::dispatch", "PGCreateLocal", SessionIdParam);
            JBridge.JCall("brdg::dispatch", "PGDeleteLocal", SessionIdParam);

            // Released after PGCreateLocal and PGDeleteLocal are dispatched and before
            // setViewPosition and the mgmt, pmgr and version dispatches.
            m_syncSystemPointReady.ready();

            JBridge.JCall("brdg::dispatch", "setViewPosition", SessionIdParam);
            JBridge.JCall("brdg::dispatch", "PGUpdateLocal", SessionIdParam);

            JBridge.JCall("mgmt::dispatch", "PIDMap", SessionIdParam);
            JBridge.JCall("mgmt::dispatch", "reboot", SessionIdParam);
            JBridge.JCall("mgmt::dispatch", "sshOff", SessionIdParam);
            JBridge.JCall("mgmt::dispatch", "updateCache", SessionIdParam);
            JBridge.JCall("mgmt::dispatch", "TestCreate", SessionIdParam);
            JBridge.JCall("mgmt::dispatch", "TestUpdate", SessionIdParam);
            JBridge.JCall("mgmt::dispatch", "TestDelete", SessionIdParam);
            JBridge.JCall("mgmt::dispatch", "TestList", SessionIdParam);
            JBridge.JCall("mgmt::dispatch", "TestCopy", SessionIdParam);
            JBridge.JCall("mgmt::dispatch", "initEvents", SessionIdParam);

            // TestWrite is dispatched only when mgmt reports that AboutBox::TestWrite is absent.
            found = (bool)JBridge.JCall("mgmt::hasMethod", "AboutBox::TestWrite");
            if (!found)
            {
                JBridge.JCall("mgmt::dispatch", "TestWrite", SessionIdParam);
            }

            JBridge.JCall("mgmt::dispatch", "TestRead", SessionIdParam);
            JBridge.JCall("mgmt::dispatch", "TestBmtk", SessionIdParam);
            JBridge.JCall("mgmt::dispatch", "TestReset", SessionIdParam);
            JBridge.JCall("mgmt::dispatch", "TestInfo", SessionIdParam);
            JBridge.JCall("mgmt::dispatch", "TestLog", SessionIdParam);

            JBridge.JCall("pmgr::dispatch", "loadSession", SessionIdParam);
            JBridge.JCall("pmgr::dispatch", "saveSession", SessionIdParam);

            JBridge.JCall("brdg::dispatch", "getVersion", SessionIdParam);
            JBridge.JCall("brdg::dispatch", "getBuildInfo", SessionIdParam);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected async Task initRpcEssential()
        {
            getSharedFolder().Start(); // configure the logger in the background

            // The folder is fetched only if it is not already known, because its Path is read
            // below for sharedFolder and the plugin cache.
            if (AppDataFolder == null)
            {
                await GetAppDataFolder();
            }

            // The services are created before MyAboutBoxInit, which starts issuing bridge calls
            // immediately.
            objectCollection.Add(new JBusAppConfig(SessionId, m_nativeSessionID, "JBusAppConfig"));
            objectCollection.Add(new JsonRpcEvents.JsonRpcEventManager(SessionId, "JsonRpcEventManager"));
            objectCollection.Add(new RenneRa.ManagedToNativeBridge(JBridge, SessionId, "ManagedToNativeBridge"));
            objectCollection.Add(new FWProcess(SessionId, "FWProcess"));
            objectCollection.Add(new RenneRa.Logger(SessionId));
            objectCollection.Add(new RenneRa.SystemInfo(SessionId));
            objectCollection.Add(new RenneRa.User(SessionId));
            objectCollection.Add(new AlviZoSNMP(SessionId));
            objectCollection.Add(new mDNS(SessionId));
            objectCollection.Add(new JBusSocket(SessionId));
            MyAboutBoxInit();

            // One JSON string carries the name, the native session id, the directory of this
            // assembly and the shared app data path to brdg::call setSessionID.
            JBusType.json sessionIdReq = new JBusType.json(JBusType.json_t.Object);

            sessionIdReq["name"] = (JBusType.json)"FWWindow.initRpcEssential";
            sessionIdReq["sessionID"] = (JBusType.json)m_nativeSessionID;
            sessionIdReq["executablePath"] = (JBusType.json)Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            sessionIdReq["sharedFolder"] = (JBusType.json)AppDataFolder.Path;
            JBridge.JCall("brdg::call", "setSessionID", sessionIdReq.asJSON());

            // The "pb" scheme is registered once. A window that shares the resolver through clone
            // does not register it again.
            if (!Resolver.HasScheme("pb"))
            {
                FWLogger.Logger.Debug("FWWindow::initRpcEssential() - pb5 AddScheme.", "", LORSAVANLoggerConfig.loggerName, "FWWindow", 741);
                Resolver.AddScheme(new PBResolver(SessionId));
            }
            // Every scheme after pb is added on each call without a check.
            Resolver.AddScheme(new FileResolver());
            Resolver.AddScheme(new HTTPResolver());
            Resolver.AddScheme(new InfoResolver(SessionId));
            Resolver.AddScheme(new JBUSResolver(SessionId));
            Resolver.AddScheme(new RegistryResolver());
            Resolver.AddScheme(new TIPSResolver(SessionId));
            Resolver.AddScheme(new AlviZoSNMPResolver(SessionId));
            objectCollection.Add(new LicenseManager(SessionId));
            // The data, path and packaged resource resolvers share one plugin cache, and each
            // receives the resolver they are added to.
            PluginCache pluginCache = new PluginCache(AppDataFolder, SessionId);
            objectCollection.Add(pluginCache);
            string installDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Resolver.AddScheme(new DataResolver(pluginCache, Resolver, installDir));
            Resolver.AddScheme(new PathResolver(pluginCache, Resolver, installDir));
            Resolver.AddScheme(new PackagedResourceResolver(pluginCache, Resolver, SessionId));

            FWLogger.Logger.Debug("FWWindow::initRpcEssential() - JsonRpcRafInterface -->", "", LORSAVANLoggerConfig.loggerName, "FWWindow", 749);
            // Created with namespace fw, which makes LocalListen forward its events under fw.
            m_jsonRpcRaf = new JsonRpcRafInterface (this, SessionId, "fw", "fw");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected async Task initRpc()
        {
            FWLogger.Logger.Performance(LORSAVANLoggerConfig.perfBegin, "", LORSAVANLoggerConfig.loggerName, "FWWindow", 759);
            FWLogger.Logger.Info("FWWindow::initRpc() - goes to waitReady() -->", "", LORSAVANLoggerConfig.loggerName, "FWWindow", 761);
            syncTipsReady.waitReady();
            FWLogger.Logger.Info("FWWindow::initRpc() - passed waitReady() <--", "", LORSAVANLoggerConfig.loggerName, "FWWindow", 763);

            try
            {
                string output = (string)await JSON.JCallAsync("js::getCurrentDir");
                JBridge.JCall("brdg::setCurrDir", output);
            }
            catch (Exception exc)
            {
                FWLogger.Logger.Warning("FWWindow::initRpc() - js::getCurrentDir exception: " + exc.Message, "", LORSAVANLoggerConfig.loggerName, "FWWindow", 771);
            }

            FWLogger.Logger.Info("FWWindow::initRpc() - Start syncSysPointGetReady -->", "", LORSAVANLoggerConfig.loggerName, "FWWindow", 775);
            m_syncSystemPointReady.waitReady();
            FWLogger.Logger.Info("FWWindow::initRpc() - passed syncSysPointGetReady <--", "", LORSAVANLoggerConfig.loggerName, "FWWindow", 777);

            loadIndexPage(false);
            ThreadPool.QueueUserWorkItem(new WaitCallback(backgroundThread));
            FWLogger.Logger.Performance(LORSAVANLoggerConfig.perfEnd, "", LORSAVANLoggerConfig.loggerName, "FWWindow", 840);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool connectServer(string path, string server, string port, string folder)
        {
            FWLogger.Logger.Info("FWWindow::connectServer(" + server + ", " + port + ", " + folder + ")", "", LORSAVANLoggerConfig.loggerName, "FWWindow", 845);
            RenneRa.ModuleLoader.GetInstance().load(path + "/FWMBus.dll");
            RenneRa.ModuleLoader.GetInstance().register("MBusPlugin", new object[] { SessionId, "MBusPlugin" });

            bool ret = false;
            try
            {
                string addr = "ws://" + server + ":" + port + "/" + folder;
                ret = (bool) JSON.JCall("MBusPlugin::rpcconnect", addr);
                if (ret)
                {
                    FWLogger.Logger.Info("FWWindow::connectServer() - success.", "", LORSAVANLoggerConfig.loggerName, "FWWindow", 859);
                }
                else
                {
                    FWLogger.Logger.Info("FWWindow::connectServer() - FAILED.!!!", "", LORSAVANLoggerConfig.loggerName, "FWWindow", 861);
                }
            }
            catch (Exception exc)
            {
                FWLogger.Logger.Error("FWWindow::connectServer() - Exception: " + exc.ToString(), "", LORSAVANLoggerConfig.loggerName, "FWWindow", 865);
            }

            return ret;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool listenServer(string server, string port)
        {
            FWLogger.Logger.Info("FWWindow::listenServer(" + server + ", " + port + ")", "", LORSAVANLoggerConfig.loggerName, "FWWindow", 873);
            bool ret = false;
            ret = RenneRa.ModuleLoader.GetInstance().load("FWMBus.dll");
            ret = RenneRa.ModuleLoader.GetInstance().register("MBusPlugin", new object[] { SessionId, "MBusPlugin" });
            if (ret)
            {
                string addr = "ws://" + server + ":" + port;
                ret = (bool)JSON.JCall("MBusPlugin::rpclisten", addr);
                if (ret)
                {
                    FWLogger.Logger.Info("FWWindow::listenServer() - success.", "", LORSAVANLoggerConfig.loggerName, "FWWindow", 889);
                }
                else
                {
                    FWLogger.Logger.Info("FWWindow::listenServer() - FAILED!!!", "", LORSAVANLoggerConfig.loggerName, "FWWindow", 892);
                }
            }
            else
            {
                FWLogger.Logger.Info("FWWindow::listenServer() - FAILED!!!", "", LORSAVANLoggerConfig.loggerName, "FWWindow", 895);
            }

            return ret;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void saveIndexPage()
        {
            if (!string.IsNullOrEmpty(lastLoadedURL))
            {
                JBusType.json jsonReq = AppConfig.loadAppMode(m_nativeSessionID, "");
                if (jsonReq.ContainsKey("logCache") && (bool)jsonReq["logCache"])
                {
                    if (!string.IsNullOrEmpty(lastLoadedHTML))
                    {
                        JSON.JCall("js::writeFile", lastLoadedURL, lastLoadedHTML, "UTF-8");
                    }
                    JSON.JCallAsync("fw::saveCachedURL", lastLoadedURL);
                }
                else
                {
                    if (!string.IsNullOrEmpty(lastLoadedHTML))
                    {
                        JSON.JCallAsync("js::writeFile", lastLoadedURL, lastLoadedHTML, "UTF-8");
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void showHidden() {}

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void setHtmlContent(string html)
        {
            m_web.NavigateToString(html);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task loadIndexPage(bool isDialog = false)
        {
            string html = "";
            bool jsDisabled = false;
            string cachedURL = "";
            string pageURL = "";

            FWLogger.Logger.Performance(LORSAVANLoggerConfig.perfBegin, "", LORSAVANLoggerConfig.loggerName, "FWWindow", 951);

            string executableFilename = Path.GetFileName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            string htmlpath = "file:///system/bin/";

            JBusType.json flag = default(JBusType.json);

            try
            {
                // Unless the marker named after the executable reads as the number 0, a .check
                // file holding 0 is written beside it. Failures of both calls are ignored.
                flag = await JSON.JCallAsync("js::readFile", htmlpath + executableFilename, "UTF-8");
            }
            catch (System.Exception)
            {
            }

            if (flag.getType() != JBusType.json_t.Number || (int)flag != 0)
            {
                try
                {
                    await JSON.JCallAsync("js::writeFile", htmlpath + executableFilename + ".check", 0, "UTF-8");
                }
                catch (System.Exception)
                {
                }
            }

            string devpath = "file:///opt/fw/dev/";
            try
            {
                JBusType.json devFlag = await JSON.JCallAsync("js::readFile", devpath + executableFilename, "UTF-8");
                if (devFlag.getType() == JBusType.json_t.Number && (int)devFlag == 1)
                {
                    m_hidden = true;
                }
            }
            catch (System.Exception)
            {
            }

            string brand = "normal";
            if (m_hidden)
            {
                brand = "restricted";
            }
            // The brand config is normal.conf, or restricted.conf when m_hidden is set. A value of
            // the number 3 marks scripts as disabled.
            string brandConfig = "file:///system/etc/" + brand + ".conf";
            JBusType.json brandFlag = await JSON.JCallAsync("js::readFile", brandConfig, "UTF-8");
            if (brandFlag.getType() == JBusType.json_t.Number && (int)brandFlag == 3)
            {
                jsDisabled = true;
            }

            // On a restricted build with scripts disabled, an error box is shown and
            // CancelButton_Click is called. The base version of CancelButton_Click does nothing,
            // and this method continues either way.
            if (m_hidden && jsDisabled)
            {
                System.Windows.Forms.MessageBox.Show("Scripts are disabled. The application will be closed.", "Error",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                CancelButton_Click();
            }

            FWLogger.Logger.Performance(LORSAVANLoggerConfig.perfEnd, "", LORSAVANLoggerConfig.loggerName, "FWWindow", 1003);

            FWLogger.Logger.Performance(LORSAVANLoggerConfig.perfBegin, "", LORSAVANLoggerConfig.loggerName, "FWWindow", 1007);
            JBusType.json displayProperty = new JBusType.json(JBusType.json_t.Object);
            try
            {
                displayProperty = await JSON.JCallAsync("fw::getSystemDisplayConfig", new JBusType.json(JBusType.json_t.Object));

                string uiName = (string)displayProperty["uiName"];
                string uiFolder = (string)displayProperty["uiFolder"];
                string suffix = "/index.html";

                cachedURL = "cache://" + uiFolder + "/" + uiName + suffix;
                pageURL = "pb5://" + uiFolder + "/" + uiName + suffix;
            }
            catch (Exception)
            {
                FWLogger.Logger.Error("FWWindow::loadIndexPage getSystemDisplayConfig ERROR", "", LORSAVANLoggerConfig.loggerName, "FWWindow", 1024);
                return;
            }

            try
            {
                // Only attempted when the bridge reports a cached page. A thrown failure leaves
                // html empty.
                if (JBridge.JCall("brdg::hasCachedPage").asBool())
                {
                    // A cached page is read as UTF-8, as it is written. A failed read leaves html
                    // empty and falls back to building the page.
                    html = (string)await JSON.JCallAsync("js::readFile", cachedURL, "UTF-8");
                }
            }
            catch (Exception)
            {
            }
            FWLogger.Logger.Performance(LORSAVANLoggerConfig.perfEnd, "", LORSAVANLoggerConfig.loggerName, "FWWindow", 1040);

            // Localisation is waited for only when no cached page was read, and the wait blocks
            // the current thread until loadLocalisationAndWait has finished.
            if (string.IsNullOrEmpty(html))
            {
                FWLogger.Logger.Info("FWWindow::loadIndexPage wait localisation -->", "", LORSAVANLoggerConfig.loggerName, "FWWindow", 1043);
                syncLocalisationReady.waitReady();
                FWLogger.Logger.Info("FWWindow::loadIndexPage passed localisation <--", "", LORSAVANLoggerConfig.loggerName, "FWWindow", 1045);
            }

            FWLogger.Logger.Performance(LORSAVANLoggerConfig.perfBegin, "", LORSAVANLoggerConfig.loggerName, "FWWindow", 1048);
            if (string.IsNullOrEmpty(html))
            {
                FWLogger.Logger.Performance(LORSAVANLoggerConfig.perfBegin, "", LORSAVANLoggerConfig.loggerName, "FWWindow", 1051);
                try
                {
                    // The page is built from the bridge's readFile with the arguments mgmt and
                    // PKGListGet. A failure anywhere in this block is logged as a warning and
                    // leaves html as it was.
                    html = (string)JBridge.JCall("js::readFile", new List<JBusType.JSON>() { new JBusType.JSON("mgmt"), new JBusType.JSON("PKGListGet") });

                    if (m_hidden)
                    {
                        html = html.Insert(html.IndexOf("</head>") - 1, "<meta name=\"brand\" content=\"restricted\">");
                    }

                    string appConfigData_LaunchMenuFile = (string)displayProperty["fm12StrId"];
                    // The launch menu id is inserted straight after the tag name at
                    // IndexOf("<body") + 5. Example: <body class="x"> becomes <body
                    // appConfigData_LaunchMenuFile ="id"  class="x">.
                    int cnt_replaceString = html.IndexOf("<body") + 5;
                    html = html.Insert(cnt_replaceString, " appConfigData_LaunchMenuFile =\"" + appConfigData_LaunchMenuFile + "\" ");

                    // With scripts disabled, the built page is also written to the cache URL.
                    // lastLoadedHTML keeps it for saveIndexPage in both cases.
                    if (jsDisabled)
                    {
                        await JSON.JCallAsync("js::writeFile", cachedURL, html, "UTF-8");
                    }
                    lastLoadedHTML = html;
                }
                catch (Exception e)
                {
                    FWLogger.Logger.Warning("FWWindow::loadIndexPage getLaunchMenu ERROR: " + e.Message, "", LORSAVANLoggerConfig.loggerName, "FWWindow", 1070);
                }
                FWLogger.Logger.Performance(LORSAVANLoggerConfig.perfEnd, "", LORSAVANLoggerConfig.loggerName, "FWWindow", 1072);
            }

            // Set to the cache URL whichever way the page was obtained.
            lastLoadedURL = cachedURL;
            FWLogger.Logger.Performance(LORSAVANLoggerConfig.perfEnd, "", LORSAVANLoggerConfig.loggerName, "FWWindow", 1076);

            try
            {
                if (jsDisabled)
                {
                    html = (string)await JSON.JCallAsync("js::readFile", pageURL, "UTF-16");
                }

                // In a dialog, every win="false" attribute in the page becomes win="true".
                if (isDialog)
                {
                    html = html.Replace("win=\"false\"", "win=\"true\"");
                }

                // Load index.html
                if (AppConfig.exists ("DebugMode", m_nativeSessionID))
                {
                    string debugModeValue = (string)AppConfig.get ("DebugMode", m_nativeSessionID);
                    if (debugModeValue == "debug")
                    {
                        html = html.Replace ("class=\"hide-on-production\"", "class=\"\"");
                    }
                }

                // showIndexPage blocks until initUI has run, so it goes to a pool task and this
                // method returns without waiting for the page to appear.
                Task.Run(() => { showIndexPage(html, jsDisabled); });
            }
            catch (Exception)
            {
                FWLogger.Logger.Error("FWWindow::loadIndexPage getLaunchMenu parameter loss", "", LORSAVANLoggerConfig.loggerName, "FWWindow", 1162);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void showIndexPage(string html, bool jsDisabled)
        {
            waitUIReady();

            FWLogger.Logger.Performance(LORSAVANLoggerConfig.perfBegin, "", LORSAVANLoggerConfig.loggerName, "FWWindow", 1104);

            if (jsDisabled)
            {
                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Func<string, Task>(navigateIndexURL), html);
                return;
            }

            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Func<string, Task>(navigateIndexHTML), html);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void installUIHandler()
        {
            try
            {
                if (!m_uiHandlerInstalled)
                {
                    WebBrowserHostUIHandler handler = new WebBrowserHostUIHandler(m_web);
                    handler.IsWebBrowserContextMenuEnabled = false;
                    m_uiHandlerInstalled = true;
                }
            }
            catch (Exception)
            {
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task navigateIndexURL(string url)
        {
            showHidden();
            installUIHandler();
            m_web.Navigate(url);
            lastLoadedURL = "";
            lastLoadedHTML = "";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task navigateIndexHTML(string html)
        {
            showHidden();
            installUIHandler();
            m_web.NavigateToString(html);
        }

        /// <summary>
        /// This method returns the application data folder below the user's shared folder.
        /// The folder is created if it doesn't exist yet.
        /// </summary>
        /// <returns>
        /// The application data folder
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<FWStorageFolder> GetAppDataFolder()
        {
            string appDataPath = "";

            if (AppConfig.exists("AppDataPath", m_nativeSessionID))
            {
                appDataPath = (string)AppConfig.get("AppDataPath", m_nativeSessionID);
            }

            if (AppDataFolder != null && AppDataFolder.Path.IndexOf(appDataPath) >= 0)
            {
                return AppDataFolder;
            }

            string dirUser = System.Environment.GetEnvironmentVariable("HOME") + @"/shared";

            FWStorageFolder fDir = await FWStorageFolder.GetFolderFromPathAsync(dirUser);

            AppDataFolder = (FWStorageFolder)await fDir.CreateFolderAsync(
                                     appDataPath, FWCreationCollisionOption.OpenIfExists);

            return AppDataFolder;
        }
        #endregion

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClosingWindow(Object sender, CancelEventArgs ce)
        {
            if (!CanClose)
            {
                ce.Cancel = true;
                return;
            }

            if (MessageBoxOn)
            {
                ce.Cancel = true;
                m_jsonRpcRaf.signalMsgboxClose();
                return;
            }

            if (!requestCompleted)
            {
                ce.Cancel = true;
                RenneRa.Handler hdlr = RenneRa.Handler.GetSessionHandler(SessionId);
                hdlr.JCall("FWWindow::backtoPreviousApp");
                return;
            }

            ce.Cancel = false;
            CloseWindow();
            FWLogger.Logger.Info ("FWWindow::ClosingWindow() - applicaiton shutdown", "", LORSAVANLoggerConfig.loggerName, "FWWindow", 1224);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void focusWindow()
        {
            m_wndw.Activate();

            WindowInteropHelper helper = new WindowInteropHelper(m_wndw);
            m_wndwHandle = helper.Handle;

            m_wndw.Topmost = true;
            WindowHelper.SetWindowTop(m_wndwHandle);
            m_wndw.Topmost = false;

            uint foreThread = GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero);
            uint appThread = GetCurrentThreadId();
            uint SW_SHOW = 5;
            if (foreThread != appThread)
            {
                ShowWindow(helper.Handle, SW_SHOW);
                if (!SetForegroundWindow(helper.Handle))
                {
                    AttachThreadInput(foreThread, appThread, true);
                    SetForegroundWindow(helper.Handle);
                    AttachThreadInput(foreThread, appThread, false);
                }
            }
            m_wndw.Activate();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool savePT()
        {
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool RestoreUI()
        {
            bool ret = Statemachine.reload();
            if (ret)
            {
                ret = JBridge.JCall("brdg::setModeToEng").asBool();
            }

            // Reset Initial values
            Statemachine.resetState(true);
            JBridge.JCall ("brdg::AllNotificationReady", new System.Collections.Generic.List<JBusType.JSON>());
            Task.Run(() => { restoreInitialValues(); });

            if (ret)
            {
                loadIndexPage(false);
            }

            RestoringUI = true;

            return ret;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string getUIThemeName()
        {
            return m_rpcservice.getUIThemeName();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void initResolver()
        {
            // Resolvers
            Resolver = new UrlResolver(SessionId, m_nativeSessionID, "mgmt");
            JSON = RenneRa.Handler.GetSessionHandler(SessionId);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void initJBridge()
        {
            // JBusBridge
            JBridge = new JBusCore.JBusBridge(m_nativeSessionID);
            JBridge.initProxies(m_nativeSessionID, SessionId);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void initRpcService()
        {
            m_rpcservice = new RenneRa.FWJsonRpcService(SessionId, m_nativeSessionID, this, "JsonRpcService");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void loadCommonAPIPath( object obj)
        {
            JBusType.json jsonReq = AppConfig.loadAppMode(m_nativeSessionID, "");

            if (!jsonReq.ContainsKey("logFile") || (string)jsonReq["logFile"] == null)
            {
                jsonReq["logFile"] = (JBusType.json)"none";
            }
            if (jsonReq.ContainsKey("logConfig"))
            {
                // Each logConfig entry whose logCategory is DLT and whose @content has no
                // dlt_app_name receives the current Windows user name.
                for (int x = 0; x < jsonReq["logConfig"].Count(); x++)
                {
                    if (jsonReq["logConfig"][x].ContainsKey("logCategory"))
                    {
                        if ((string)jsonReq["logConfig"][x]["logCategory"] == "DLT")
                        {
                            if (!jsonReq["logConfig"][x]["@content"].ContainsKey("dlt_app_name"))
                            {
                                JBusType.json config = jsonReq["logConfig"][x]["@content"];
                                config["dlt_app_name"] = (JBusType.json)Environment.UserName;
                            }
                        }
                    }
                }
            }

            try
            {
                FWLogger.Logger.SetConfig(jsonReq.stringify(false));
            }
            catch (Exception exc)
            {
                EventLog el = new EventLog("Application");
                try
                {
                    el.Source = "Application";
                    el.WriteEntry(exc.Message, System.Diagnostics.EventLogEntryType.Error);
                }
                finally
                {
                    if (el != null)
                    {
                        el.Dispose();
                    }
                }
            }
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void resetInitialValues()
        {
            // Reset Initial values
            Statemachine.setInitialValues();
            FWLogger.Logger.Performance(LORSAVANLoggerConfig.perfEnd, "", LORSAVANLoggerConfig.loggerName, "FWWindow", 596);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void backgroundThread(object o)
        {
            await Task.Yield();

            Resolver.AddJStream(new JStreamFile(SessionId));

            onPluginsReady();

            string themeName = getUIThemeName();
            string theme = (string) JSON.JCall ("js::themeGet");
            string fm12StrId = (string) JSON.JCall ("resm::getResourceString", false);

            JBridge.JCall ("brdg::dispatch", "initUIThemeProperty",
                new Dictionary<string, string> () {
                { "sessionID", m_nativeSessionID },
                { "themeName", themeName },
                { "theme", theme },
                { "fm12StrId", fm12StrId }  });

            // Completion is tracked through syncStateMachineReady, not the tasks array, so the
            // localisation task can still be running after this method ends.
            Task[] tasks = new Task[2];

            tasks[0] = Task.Run(() => { loadLocalisationAndWait(); });
            tasks[1] = Task.Run(() => initStateMachineAndSignal());

            FWLogger.Logger.Info("FWWindow::backgroundThread before Task.WaitAll", "", LORSAVANLoggerConfig.loggerName, "FWWindow", 820);
            syncStateMachineReady.waitReady();
            FWLogger.Logger.Info("FWWindow::backgroundThread after Task.WaitAll", "", LORSAVANLoggerConfig.loggerName, "FWWindow", 822);

            // Enable GetResourceString capability.
            m_jsonRpcRaf.SignalReady();

            Resolver.AddScheme(new AlviZoNetworkResolver(SessionId));
            Resolver.AddJStream(new JStreamNetwork(SessionId));

            JBusType.json jsonReq = AppConfig.loadAppMode(m_nativeSessionID, "");
            if (jsonReq.ContainsKey("logCache") && (bool)jsonReq["logCache"])
            {
                // start the websocket server
                objectCollection.Add(new JsonRpcEvents.JsonRpcEventClient (SessionId, ""));
                listenServer("127.0.0.1", "8007");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void loadLocalisationAndWait()
        {
            loadLocalisation();
            FWLogger.Logger.Info("FWWindow::backgroundThread wait system point -->", "", LORSAVANLoggerConfig.loggerName, "FWWindow", 808);
            m_syncSystemPointReady.waitReady();
            FWLogger.Logger.Info("FWWindow::backgroundThread passed system point <--", "", LORSAVANLoggerConfig.loggerName, "FWWindow", 810);
            syncLocalisationReady.ready();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task initStateMachineAndSignal()
        {
            await initStateMachine(true).ConfigureAwait(false);
            syncStateMachineReady.ready();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void restoreInitialValues()
        {
            // Reset Initial values
            Statemachine.setInitialValues();
            FWLogger.Logger.Performance(LORSAVANLoggerConfig.perfEnd, "", LORSAVANLoggerConfig.loggerName, "FWWindow", 1275);
        }
    }
}
