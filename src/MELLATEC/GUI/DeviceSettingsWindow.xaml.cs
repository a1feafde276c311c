/*
 * Hosts the device settings UI in a WPF window driven by the DeviceSettings object passed to
 * setDevSettings, which must come before Initialize and before any key or closing event, since
 * they all use it. ShowWindow first shows a splash window. showHidden then shows this window at
 * zero size, with no border or taskbar entry, after saving its real size and style. When
 * onGUIReady finds no headless mode, showWindow restores that geometry at the splash position and
 * closes the splash. Headless mode comes from the app-mode config, and CloseWindow ends the whole
 * application in that mode.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using System.Windows.Media.Animation;
using System.Windows.Markup;
using System.Windows.Threading;
using System.ComponentModel;
using LORSAVAN;
using JBusType;
using System.Runtime.CompilerServices;
using LORSAVANLogger;
using JsonValue = JBusType.json;

namespace MELLATEC.GUI
{
    /// <summary>
    /// Device Settings main window
    /// </summary>
    public partial class DeviceSettingsWindow : Window
    {
        #region Private Class members
        /// <summary>
        /// Null until setDevSettings runs; every handler and public method below dereferences it.
        /// </summary>
        private DeviceSettings m_main = null;
        private LORSAVAN.GUI.SplashWindow m_splashWindow;
        private bool m_isHeadless = false;
        /// <summary>
        /// These four fields hold what showHidden saves and showWindow puts back.
        /// </summary>
        private double m_windowWidth = 0;
        private double m_windowHeight = 0;
        private WindowStyle m_windowStyle;
        private bool m_shownInTaskbar;
        /// <summary>
        /// Set once the real window is shown, so a later showHidden call won't shrink and hide it
        /// again.
        /// </summary>
        private bool m_isShowingMainWindow = false;
        #endregion

        #region Constructor


        /// <summary>
        /// A constructor.
        /// </summary>
        public DeviceSettingsWindow()
        {
           
            InitializeComponent();

        }
        #endregion 

        #region public methods


        /// <summary>
        /// Initialize instance
        /// </summary>
        public void Initialize()
        {
            // Clears the cached headless flag so the next isHeadless call reads the config again.
            m_isHeadless = false;
            m_main.Initialize();            
        }
        /// <summary>
        /// set the device settings in this class
        /// </summary>
        public void setDevSettings(DeviceSettings a_devsettings)
        {
            this.m_main = a_devsettings;
            m_main.initUI(this);
        }
        
       

        #endregion       
        #region private methods
		private void KeyUpHandler(object sender, System.Windows.Input.KeyEventArgs eve)
		{
			// WPF reports Alt-modified keys as Key.System; marking them handled stops the default
			// system-menu handling.
			if (eve.Key == Key.System)
			{
								
				eve.Handled = true;
				return;
				
			}
		}


		private void KeyDownHandler(object sender, System.Windows.Input.KeyEventArgs eve)
        {
            if (eve.Key == Key.Escape)
            {
                // Escape does not close the window itself; it sends an asynchronous cancel for
                // "DeviceSetting" through the JSON channel.
                m_main.JSON.JCallAsync("SystemProfile.Cancel", new object[] { "DeviceSetting", "" });
                eve.Handled = true;
                return;
            }

            // Up and Down are swallowed before they reach child controls.
            if (eve.Key == Key.Down || eve.Key == Key.Up)
            {
                eve.Handled = true;
                return;
            }
        }

		private void ClosingHandler(object sender, CancelEventArgs eve)
        {
            m_main.ClosingWindow(sender, eve);
        }

        public bool isHeadless()
        {
            // Without a "timestamp" entry the result is always false, even if headless was cached
            // earlier.
            JsonValue appmode = LORSAVAN.AppConfig.loadAppMode(m_main.m_nativeSessionID, "");
            if (appmode.ContainsKey("timestamp"))
            {
                if (!m_isHeadless)
                {
                    /* look into time-stamp and if it is within 30 seconds get the value */
                    Int64 start  = System.Convert.ToInt64(appmode["timestamp"].asObject().ToString());
                    // Both values are milliseconds since the Unix epoch; e.g. start 1000000 and
                    // now 1025000 give diff 25000, under 30000, so "headless" is read; a diff of
                    // 31000 ignores it.
                    Int64 end    = System.Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds);

					var diff = end - start;
					if (diff < 30000 && appmode.ContainsKey("headless"))
                    {
                        
                        if ((bool) appmode["headless"].asObject() == true)
                        {
                            m_isHeadless = true;
                            // An empty reply about admin access is stored as adminaccess "false"
                            // in the persisted config.
                            string rslt = (string)m_main.JSON.JCall("AuthManagerP.hasAdminAccess", new object[] { default(int), "" });
                            if(rslt == "")
                            {
                                LORSAVAN.AppConfig.set("persist.console.profile.adminaccess", (JsonValue)"false", m_main.m_nativeSessionID);
                            }
                            return true;
                        }
                    }
                }
                else
                {
                    // The cached flag skips the age check, so an old timestamp still counts once
                    // headless was seen.
                    return true;
                }
            }
            return false;
        }

        public void CloseWindow()
        {
			FWLogger.Logger.Info((LogMessage)"LOG_INFO", "", "DeviceSettings", "Close Window Device SettingsWindow", 128);
			System.Action action = () =>
			{
				Close();
				if (isHeadless())
	            {
	                System.Windows.Application.Current.Shutdown();                
	            }
			};
			// Queued on the UI thread, so callers on other threads can use it; isHeadless is
			// checked after Close.
			this.Dispatcher.BeginInvoke(action);
			
        }

        public void ShowWindow()
        {
			m_splashWindow = new LORSAVAN.GUI.SplashWindow(m_main.m_nativeSessionID);
			m_splashWindow.ShowWindow();
        }

        public void showHidden()
        {
			if (m_isShowingMainWindow)
			{
				return;
			}
            m_windowWidth = this.Width;
            m_windowHeight = this.Height;
            m_windowStyle = WindowStyle;
            m_shownInTaskbar = ShowInTaskbar;
            this.Width = 0;
            this.Height = 0;
            WindowStyle = System.Windows.WindowStyle.None;
            ShowInTaskbar = false;
			// Keeps the hidden window from taking focus away from the splash.
			ShowActivated = false;
            Show();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool onGUIReady()
        {
            // In headless mode the window stays at zero size and the splash stays open.
            if (!isHeadless())
            {
                this.Dispatcher.BeginInvoke(new System.Action(() =>
                {
					showWindow();
					
                }));
            }
            return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void showWindow()
        {
			m_isShowingMainWindow = true;
			this.Width = m_windowWidth;
            this.Height = m_windowHeight;
            // Relies on ShowWindow having created the splash; otherwise m_splashWindow is null
            // here.
            Left = m_splashWindow.Left;
            Top = m_splashWindow.Top;
            WindowStyle = m_windowStyle;
            ShowInTaskbar = m_shownInTaskbar;
            m_splashWindow.Close();
            Show();
            m_main.Activate();
            m_main.focusWindow();
        }
        #endregion
    }
}
