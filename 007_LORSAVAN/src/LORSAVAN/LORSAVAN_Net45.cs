using System;
using RenneRa;
using System.IO;
using JBusType;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using LORSAVAN.GUI;
using System.ComponentModel;
using System.Runtime.InteropServices;
namespace LORSAVAN
{
    public class JStreamFile : JStream
    {
        /// <summary>
        /// The prototype that UrlResolver.AddJStream registers; getJStream makes the instances.
        /// </summary>
        public JStreamFile(string a_jsonrpcSessionId)
            : base(a_jsonrpcSessionId, "JStreamFile")
        {
        }

        public JStreamFile(string a_jsonrpcSessionId, string a_ns, Stream a_stream)
            : base(a_jsonrpcSessionId, a_ns, true, false)
        {
            this.stream = a_stream;
            this.m_Closed = false;
        }

        /// <summary>
        /// a_params[0] must be a Stream; the new instance wraps it under the new namespace and
        /// starts open.
        /// </summary>
        public override JsonRpcService CreateInstanceOf(string a_newNS, params object[] a_params)
        {
            // The cast throws if a_params is empty or its first element is not a Stream.
            return new JStreamFile(this.sessionId, a_newNS, (Stream)a_params[0]);
        }

        public override string[] Name()
        {
            return new string[] { "file" };
        }

        [JsonRpcMethod("", "")]
        public override string Open()
        {
            if (this.m_Closed)
            {
                throw new JsonRpcException(-32000, base.localNamespace + " already Closed.", null);
            }
            return "Open successful.";
        }

        [JsonRpcMethod("", "")]
        public override json Read(int a_position = -1, int a_length = -1)
        {
            if (this.m_Closed)
            {
                throw new JsonRpcException(-32000, base.localNamespace + " already Closed.", null);
            }
            // -1 means read from the start. A position past the end is clamped to Length, so
            // position 10 on a 6-byte stream reads from 6.
            int position = (a_position != -1) ? a_position : 0;
            if (position > this.stream.Length)
            {
                position = (int)this.stream.Length;
            }
            // -1 means read to the end, for example 6 - 2 = 4 bytes from position 2. A longer
            // length is capped at what remains after the position.
            int length = (a_length != -1) ? a_length : ((int)this.stream.Length - position);
            if (length > this.stream.Length - position)
            {
                length = (int)this.stream.Length - position;
            }
            this.stream.Seek(position, SeekOrigin.Begin);
            byte[] data = new byte[length];
            this.stream.Read(data, 0, length);
            return new json(data);
        }

        [JsonRpcMethod("", "")]
        public override string Write(json a_data, int a_position = -1)
        {
            if (this.m_Closed)
            {
                throw new JsonRpcException(-32000, base.localNamespace + " already Closed.", null);
            }
            Stream stream = LORSAVAN.UrlResolver.FromString((string)a_data, false);
            // -1 means append; any other value is where the data goes.
            this.stream.Position = (a_position == -1) ? this.stream.Length : a_position;
            // The copy runs on the thread pool and is waited on synchronously, so the RPC call
            // returns only after the data is flushed.
            Task<string> task = Task.Run<string>(async () =>
            {
                await stream.CopyToAsync(this.stream.AsOutputStream().AsStreamForWrite());
                // Truncating at the current position drops any old bytes past the end of the
                // copied data. Without a position, the write is an append and nothing is lost;
                // with a position, the written data becomes the new end of the stream.
                this.stream.SetLength(this.stream.Position);
                this.stream.Flush();
                await this.stream.FlushAsync();
                return "Write successful. " + stream.Length + " written.";
            });
            string result;
            try
            {
                task.Wait();
                result = task.Result;
            }
            catch (Exception ex)
            {
                result = ex.Message;
            }
            return result;
        }

        [JsonRpcMethod("", "")]
        public override string Close()
        {
            if (this.m_Closed)
            {
                throw new JsonRpcException(-32000, base.localNamespace + " already Closed.", null);
            }
            // The flag is set before disposing, so every later Open, Read, Write or Close reports
            // the stream as already closed instead of touching the disposed stream.
            this.m_Closed = true;
            this.stream.Dispose();
            return "Close successful.";
        }

        private Stream stream;

        private bool m_Closed;
    }
}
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
        /// On 32-bit processes SetWindowLongPtr is not exported by user32, so the 32-bit
        /// SetWindowLong is used there. The value is truncated to int, which is enough for style
        /// bits.
        /// </summary>
        public static IntPtr SetWindowLongPtr(HandleRef hWnd, int nIndex, IntPtr dwNewLong)
        {
            if (IntPtr.Size != 8)
            {
                return new IntPtr(SplashWindow.SetWindowLong(hWnd, nIndex, dwNewLong.ToInt32()));
            }
            return SplashWindow.SetWindowLongPtr64(hWnd, nIndex, dwNewLong);
        }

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
            this.m_NativeSessionID = a_nativeSessionID;
            // Both settings are optional and looked up per native session. A missing key keeps the
            // XAML default.
            if (AppConfig.exists("SplashMainGridBackground", this.m_NativeSessionID))
            {
                this.SplashMainGrid.Background = (Brush)new BrushConverter().ConvertFrom((string)AppConfig.get("SplashMainGridBackground", this.m_NativeSessionID));
            }
            if (AppConfig.exists("SplashImageSource", this.m_NativeSessionID))
            {
                // The configured value must be an absolute URI; a relative string makes the Uri
                // constructor throw.
                this.SplashImage.Source = new BitmapImage(new Uri((string)AppConfig.get("SplashImageSource", this.m_NativeSessionID)));
            }
        }

        public void SetFocus()
        {
            Window window = Window.GetWindow(this);
            WindowInteropHelper windowInteropHelper = new WindowInteropHelper(window);
            // In high-contrast mode a thin border (WS_BORDER, 0x00800000) is added to the window
            // style so the splash edge stays visible.
            if (System.Windows.Forms.SystemInformation.HighContrast)
            {
                HandleRef hWnd = new HandleRef(this, windowInteropHelper.Handle);
                IntPtr windowLongPtr = SplashWindow.GetWindowLongPtr(windowInteropHelper.Handle, SplashWindow.GWL_STYLE);
                windowLongPtr = new IntPtr((int)windowLongPtr | SplashWindow.WS_BORDER);
                SplashWindow.SetWindowLongPtr(hWnd, SplashWindow.GWL_STYLE, windowLongPtr);
            }
            uint windowThreadProcessId = SplashWindow.GetWindowThreadProcessId(SplashWindow.GetForegroundWindow(), IntPtr.Zero);
            uint currentThreadId = SplashWindow.GetCurrentThreadId();
            // When this thread already owns the foreground window, no forcing is needed.
            if (windowThreadProcessId != currentThreadId)
            {
                IntPtr handle = windowInteropHelper.Handle;
                // 5 is SW_SHOW.
                SplashWindow.ShowWindow(handle, 5u);
                if (!SplashWindow.SetForegroundWindow(handle))
                {
                    // Windows can refuse foreground activation to a thread that does not own the
                    // current foreground window. Sharing input state with that window's thread for
                    // the next few calls lets SetForegroundWindow and SetFocus take effect; the
                    // attachment is undone at the end of the block.
                    SplashWindow.AttachThreadInput(windowThreadProcessId, currentThreadId, true);
                    SplashWindow.SetForegroundWindow(handle);
                    SplashWindow.SetFocus(handle);
                    window.Topmost = true;
                    WindowHelper.SetWindowTop(handle);
                    SplashWindow.AttachThreadInput(windowThreadProcessId, currentThreadId, false);
                }
                window.Activate();
            }
        }

        public void ShowWindow()
        {
            // ContextIdle defers showing until pending layout and input are processed, so the
            // handle exists when SetFocus reads it.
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
            // Topmost may have been set by SetFocus or ShowWindowModal. It is cleared so the
            // window does not stay above others while closing.
            window.Topmost = false;
        }

        public static int GWL_STYLE = -16;

        public static int WS_BORDER = 0x00800000;

        private string m_NativeSessionID;
    }
}
