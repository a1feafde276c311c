/*
 * Runs the printer preferences dialog on top of a PrintPreferences object, which setPreference
 * must supply first because almost every method uses print_preferences. Initialize sets the title
 * and asks the preferences object to load from the printer extension event, and it exits the
 * application if that fails. While a splash window is shown, showHidden keeps this window at zero
 * size with no border and no taskbar entry. onGUIReady then restores the saved size and style at
 * the splash's position and closes the splash. isHeadless reads the stored app mode to decide
 * whether closing the window also shuts down the application.
 */
using LORSAVAN;
using LORSAVAN.GUI;
using JBusType;
using Microsoft.Samples.Printing.PrinterExtension;
using Microsoft.Samples.Printing.PrinterExtension.Types;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MELLATEC.GUI
{
    /// <summary>
    /// Interaction logic for PrintPreferenceWindow.xaml
    /// </summary>
    public partial class PrintPreferenceWindow : Window
    {
        // A reference to the PrintPreferences object that holds
        // the data contained in the PrintingPreferences application.
        private PrintPreferences print_preferences;
        /// <summary>
        /// Created by ShowDialog or ShowWindow; onGUIReady reads its position and closes it, so one
        /// of those must run before onGUIReady.
        /// </summary>
        private SplashWindow spalshWindows;
        /// <summary>
        /// Once isHeadless sees a recent record with AgentMode true, this stays true, and later
        /// isHeadless calls return true without checking the timestamp again.
        /// </summary>
        private Boolean agent_mode;

        /// <summary>
        /// Saved by showHidden and restored by onGUIReady; these stay zero if showHidden never ran.
        /// </summary>
        private double old_width = 0;
        private double old_height = 0;

        private WindowStyle old_window_style;
        private Boolean old_ShowInTaskbar;
        /// <summary>
        /// Set by onGUIReady when the window is restored, after which showHidden returns at once.
        /// </summary>
        private Boolean is_hidden = false;

        /// <summary>
        /// PreferenceWindow_Closing reads WindowParent from this, so it must be assigned before the
        /// window closes after a completed request.
        /// </summary>
        public Microsoft.Samples.Printing.PrinterExtension.PrinterExtensionEventArgs printerExtensionEventArgs;
        public Microsoft.Samples.Printing.PrinterExtension.Types.IPrintSchemaTicket displayedPrintTicket;

        /// <summary>
        /// A PrintPreferenceWindow constructor.
        /// Initializes the page.
        /// </summary>
        public PrintPreferenceWindow()
        {
            agent_mode = false;
            InitializeComponent();
        }

        ///// <summary>
        ///// Initialize the data for the print preferences.
        ///// </summary>
        public void setPreference(PrintPreferences a_pref)
        {
            print_preferences = a_pref;
            print_preferences.CanClose = true;
            // The reference is stored before initUI is called, so the preferences object can call
            // back into this window during setup.
            print_preferences.initUI(this);
        }

        private IPrinterQueue m_queue;
        public IPrinterQueue PrinterQueue
        {
            get { return m_queue; }
            set { m_queue = value; }
        }

        private void PreferenceWindow_KeyUp(object sender, KeyEventArgs e)
        {
            // Key.System is reported for Alt-related keys; marking it handled stops further
            // processing of those key releases.
            if (e.Key == Key.System)
            {
                e.Handled = true;
            }
        }

        private void PreferenceWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape does not close the window here; it sends an asynchronous DS.closeCurrent
                // call through the preferences JSON channel instead.
                print_preferences.JSON.JCallAsync("DS.closeCurrent", new object[] { "sa", "" });
                e.Handled = true;
            }
            else if ((e.Key == Key.Down) || (e.Key == Key.Up))
            {
                // Up and Down are marked handled, so the window does not process them any further.
                e.Handled = true;
            }
        }

        private void PreferenceWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // ClosingWindow receives the cancel arguments; focus goes back to the parent window
            // only when the request has completed.
            print_preferences.ClosingWindow(sender, e);
            if (print_preferences.requestCompleted == true)
            {
                WindowHelper.SetForegroundWindow(printerExtensionEventArgs.WindowParent);
                return;
            }
        }

        public Boolean isHeadless()
        {
            // TimeStamp is compared in milliseconds since the Unix epoch. For example, a stored
            // 1000000000 and a current 1000020000 differ by 20000, which is under 30000, so the
            // record counts as fresh.
            JBusType.json cloud_info = LORSAVAN.AppConfig.loadAppMode(print_preferences.m_nativeSessionID, "");
            if (cloud_info.ContainsKey("TimeStamp"))
            {
                string time_str;
                Int64 oldTimeStamp;
                Int64 currTimeStamp;
                if (!agent_mode)
                {
                    time_str = (cloud_info["TimeStamp"]).asObject().ToString();
                    oldTimeStamp = Convert.ToInt64(time_str);
                    currTimeStamp = Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds);

                    Int64 diffTimeStamp = currTimeStamp - oldTimeStamp;
                    if (diffTimeStamp < 30000)
                    {
                        if (cloud_info.ContainsKey("AgentMode") == true)
                        {
                            if ((bool)cloud_info["AgentMode"].asObject() == true)
                            {
                                agent_mode = true;
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return true;
                }
            }
            else
            {
                return false;
            }
        }

        public async void Initialize(Microsoft.Samples.Printing.PrinterExtension.PrinterExtensionEventArgs eventArgs)
        {
            this.PreferenceWindow.Title = eventArgs.Queue.Name + " Preferences";
            if (!(await print_preferences.Initialize(eventArgs)))
            {
                // The request is cancelled with this error code and an empty message, and the
                // application then exits with code 1.
                eventArgs.Request.Cancel(unchecked((int)0x80070490), "");
                System.Windows.Application.Current.Shutdown(1);
            }
        }


        public void CloseWindow()
        {
            FWLogger.Logger.Info(new LORSAVANLogger.LogMessage("entity", this.GetType().Name, "topic", "ds_close_currents"), "", this.GetType().Name, "PrintPreferenceWindow.cs", 163);
            // Close runs through the dispatcher, and headless mode is checked after the window
            // closes, so the app shuts down only when there is no visible UI.
            this.Dispatcher.BeginInvoke((System.Action)(() =>
            {
                this.Close();
                if (isHeadless())
                {
                    System.Windows.Application.Current.Shutdown();
                }
            }), null);
        }

        /// <summary>
        /// Hides Window.ShowDialog: it shows the splash modally instead of this window and returns
        /// true in every case.
        /// </summary>
        public bool? ShowDialog()
        {
            spalshWindows = new SplashWindow(print_preferences.m_nativeSessionID);
            spalshWindows.ShowWindowModal();
            return new bool?(true);
        }

        public void ShowWindow()
        {
            spalshWindows = new SplashWindow(print_preferences.m_nativeSessionID);
            spalshWindows.ShowWindow();
        }

        public void showHidden()
        {
            if (is_hidden)
            {
                return;
            }
            old_width = this.Width;
            old_height = this.Height;
            old_window_style = this.WindowStyle;
            old_ShowInTaskbar = this.ShowInTaskbar;

            // The window is shown but has no visible size or border, and ShowActivated false keeps
            // it from taking focus from the splash.
            this.Width = 0;
            this.Height = 0;
            this.WindowStyle = WindowStyle.None;
            this.ShowInTaskbar = false;
            this.ShowActivated = false;
            this.Show();
        }

        public bool onGUIReady()
        {
            // The window is restored only when it is not headless; the method returns true either
            // way.
            if (!isHeadless())
            {
                this.Dispatcher.BeginInvoke((System.Action)(() =>
                {
                    try
                    {
                        is_hidden = true;

                        this.Width = old_width;
                        this.Height = old_height;
                        // The restored window takes the splash window's position, so spalshWindows
                        // must have been created.
                        this.Left = spalshWindows.Left;
                        this.Top = spalshWindows.Top;
                        this.WindowStyle = old_window_style;
                        this.ShowInTaskbar = old_ShowInTaskbar;
                        spalshWindows.Close();
                        this.Show();

                        print_preferences.Activate();

                        print_preferences.focusWindow();
                    }
                    catch (Exception e)
                    {

                    }
                }), null);
            }

            return true;
        }

    }
}
