/*
 * Shows a splash window whose background brush and image come from per-session AppConfig entries,
 * then pushes it to the foreground. ShowWindow and ShowWindowModal queue the display on the
 * dispatcher at ContextIdle. The non-modal path then calls SetFocus, which uses the Win32 imports
 * to add a border in high-contrast mode and to take the foreground from another thread's window.
 * The 32/64-bit wrappers pick the right user32 entry point for reading and writing the style.
 * Topmost, set while showing, is cleared when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.ComponentModel;
using System.Runtime.InteropServices;
namespace LORSAVAN.GUI
{
    public partial class SplashWindow : Window
    {
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr processId);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, uint cmdShow);

        [DllImport("user32.dll")]
        private static extern IntPtr SetFocus(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(HandleRef hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        private static extern IntPtr SetWindowLongPtr64(HandleRef hWnd, int nIndex, IntPtr dwNewLong);

        /// <summary>
        /// On 32-bit processes (IntPtr.Size 4) user32 exports only SetWindowLong, so the value is
        /// narrowed with ToInt32; on 64-bit the Ptr entry point keeps the full width.
        /// </summary>
        public static IntPtr SetWindowLongPtr(HandleRef hWnd, int nIndex, IntPtr dwNewLong)
        {
            if (IntPtr.Size != 8)
            {
                return new IntPtr(SplashWindow.SetWindowLong(hWnd, nIndex, dwNewLong.ToInt32()));
            }
            return SplashWindow.SetWindowLongPtr64(hWnd, nIndex, dwNewLong);
        }

        /// <summary>
        /// Same split as SetWindowLongPtr: GetWindowLong for 4-byte pointers, GetWindowLongPtr for
        /// 8-byte ones.
        /// </summary>
        public static IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex)
        {
            if (IntPtr.Size != 8)
            {
                return SplashWindow.GetWindowLong(hWnd, nIndex);
            }
            return SplashWindow.GetWindowLongPtr64(hWnd, nIndex);
        }

        public SplashWindow(string a_nativeSessionID)
        {
            this.InitializeComponent();
            // The session ID must be stored before the lookups below, which use it to select this
            // session's config values.
            this.m_NativeSessionID = a_nativeSessionID;
            if (AppConfig.exists("SplashMainGridBackground", this.m_NativeSessionID))
            {
                // BrushConverter parses the stored string, so a color name or a hex value such as
                // #FF202020 becomes a brush; an unparseable string throws here.
                this.SplashMainGrid.Background = (Brush)new BrushConverter().ConvertFrom((string)AppConfig.get("SplashMainGridBackground", this.m_NativeSessionID));
            }
            if (AppConfig.exists("SplashImageSource", this.m_NativeSessionID))
            {
                // new Uri(string) accepts only an absolute URI; a relative path throws
                // UriFormatException.
                this.SplashImage.Source = new BitmapImage(new Uri((string)AppConfig.get("SplashImageSource", this.m_NativeSessionID)));
            }
        }

        public void SetFocus()
        {
            Window window = Window.GetWindow(this);
            WindowInteropHelper windowInteropHelper = new WindowInteropHelper(window);
            // In high-contrast mode the WS_BORDER bit is ORed into the current style so the window
            // shows a visible frame.
            if (System.Windows.Forms.SystemInformation.HighContrast)
            {
                HandleRef hWnd = new HandleRef(this, windowInteropHelper.Handle);
                IntPtr windowLongPtr = SplashWindow.GetWindowLongPtr(windowInteropHelper.Handle, SplashWindow.GWL_STYLE);
                windowLongPtr = new IntPtr((int)windowLongPtr | SplashWindow.WS_BORDER);
                SplashWindow.SetWindowLongPtr(hWnd, SplashWindow.GWL_STYLE, windowLongPtr);
            }
            // Compares the thread owning the current foreground window with this thread; if this
            // thread already owns it, nothing further is needed.
            uint windowThreadProcessId = SplashWindow.GetWindowThreadProcessId(SplashWindow.GetForegroundWindow(), IntPtr.Zero);
            uint currentThreadId = SplashWindow.GetCurrentThreadId();
            if (windowThreadProcessId != currentThreadId)
            {
                IntPtr handle = windowInteropHelper.Handle;
                // 5 is SW_SHOW.
                SplashWindow.ShowWindow(handle, 5u);
                if (!SplashWindow.SetForegroundWindow(handle))
                {
                    // Windows may refuse SetForegroundWindow from a thread that isn't in the
                    // foreground; attaching this thread's input to the foreground thread shares
                    // input state so the second attempt, focus and topmost can succeed.
                    SplashWindow.AttachThreadInput(windowThreadProcessId, currentThreadId, true);
                    SplashWindow.SetForegroundWindow(handle);
                    SplashWindow.SetFocus(handle);
                    window.Topmost = true;
                    WindowHelper.SetWindowTop(handle);
                    // Detaches again so the two threads' input queues don't stay joined.
                    SplashWindow.AttachThreadInput(windowThreadProcessId, currentThreadId, false);
                }
                window.Activate();
            }
        }

        public void ShowWindow()
        {
            // BeginInvoke returns at once; the body runs on the window's dispatcher once it is
            // idle, and SetFocus runs after Show so the native handle exists.
            base.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(delegate
            {
                this.Show();
                this.Activate();
                this.SetFocus();
            }));
        }

        public void ShowWindowModal()
        {
            base.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(delegate
            {
                this.Topmost = true;
                // ShowDialog blocks inside the queued callback until the window closes.
                this.ShowDialog();
            }));
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            WindowHelper.CheckScale(this);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Window window = Window.GetWindow(this);
            // Clears the Topmost set by SetFocus or ShowWindowModal so it doesn't persist while
            // closing.
            window.Topmost = false;
        }

        /// <summary>
        /// Win32 index of the window style for Get/SetWindowLong.
        /// </summary>
        public static int GWL_STYLE = -16;

        public static int WS_BORDER = 0x00800000;

        private string m_NativeSessionID;
    }
}
