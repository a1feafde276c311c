/*
 * Hosts the printer-preferences dialog for a printer extension event and carries its print ticket
 * from loading to commit. initAPP builds the DSDK and runs RPC and upgrade setup to completion. It
 * then loads the ticket helper in the background, either from pt.xml and cap.xml in the user
 * profile, written earlier by savePT, or from the event's ticket. Initialize binds the event's
 * queue and ticket to the window. OK validates the displayed ticket, commits it only on the
 * expected status, then completes the request and closes, while Cancel cancels the request and
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Xml.Linq;
using MELLATEC;
using LORSAVAN;
using Microsoft.Samples.Printing.PrinterExtension;
using Microsoft.Samples.Printing.PrinterExtension.Types;

namespace MELLATEC.GUI
{
    public class PrintPreferences : FWWindow
    {
        /// <summary>
        /// Validation counts as success only when the operation's HResult equals this exact value;
        /// any other value shows the error message and leaves the window open.
        /// </summary>
        private const int PrintTicketValidStatus = 0x40001;

        private PrintPreferenceWindow printpreferencewindow;
        public DSDK Sdk = null;
        
        /// <summary>
        /// Set from the queue name in Initialize and passed to showJWindow; it stays empty if OK is
        /// pressed before Initialize runs.
        /// </summary>
        private string printer_name = "";
        private System.Windows.Media.Brush gMainFrameBackgroundColor;

        public PrintPreferences(string a_nativeSessionID)
            : base(a_nativeSessionID)
        {
            printer_name = "";
        }

        public void initUI(PrintPreferenceWindow a_window)
        {
            base.initUI(a_window.PreferencesView, a_window);
            printpreferencewindow = a_window;
            // The original background is kept here because setVisible replaces it with white when
            // the view is shown.
            gMainFrameBackgroundColor = printpreferencewindow.PreferenceMainGrid.Background;
        }
        /// <summary>
        /// Only showing has an effect: a false argument does nothing. The UI is touched through the
        /// dispatcher, so this can be called from any thread.
        /// </summary>
        public async override void setVisible(bool a_visible)
        {
            await Dispatcher.InvokeAsync(new Action(() =>
            {
                if (a_visible)
                {
                    printpreferencewindow.PreferenceGrid.Visibility = Visibility.Visible;
                    printpreferencewindow.PreferenceMainGrid.Background = System.Windows.Media.Brushes.White;
                    printpreferencewindow.onGUIReady();
                }
            }));
        }

        public void initAPP(Microsoft.Samples.Printing.PrinterExtension.PrinterExtensionEventArgs args)
        {
            Sdk = new DSDK(this.SessionId, m_nativeSessionID, "DEV_OK");
            // The calling thread blocks on this task, so the RPC setup, tips download and QPB
            // upgrade finish, in this order, before ticket loading starts.
            Task t = Task.Run(async () =>
            {
                await initRpcEssential();
                DSDK.tipsDownload(SessionId, m_nativeSessionID, this);
                Sdk.upgradeQPB(this.SessionId, m_nativeSessionID, args, Resolver, "");
                await initRpc();
            });
            t.Wait();
            // This task is not awaited, so initAPP returns while the ticket helper is still being
            // built. Sdk.m_pthelper stays unset until it finishes, and OkButton_Click and savePT
            // both use it.
            Task.Run(async () =>
            {
                FWLogger.Logger.Performance(LORSAVANLogger.LORSAVANLoggerConfig.perfBegin, "");
                string UserPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // Files left by savePT take precedence over the event's ticket. They are deleted
                // once read, so they seed only one load.
                if (System.IO.File.Exists(UserPath + "\\cap.xml"))
                {
                    XElement capElement = XElement.Parse(System.IO.File.ReadAllText(UserPath + "\\pt.xml"));
                    XElement ptElement = XElement.Parse(System.IO.File.ReadAllText(UserPath + "\\cap.xml"));
                    Sdk.m_pthelper = new PrintTicketHelper.PrintTicket(ptElement, capElement, "", m_nativeSessionID);
                    System.IO.File.Delete(UserPath + "\\pt.xml");
                    System.IO.File.Delete(UserPath + "\\cap.xml");
                }
                else
                {
                    // With no saved files, the ticket comes from the event, and loadpt reads it
                    // into the helper.
                    Sdk.m_pthelper = new PrintTicketHelper.PrintTicket(args.Ticket, this.SessionId, m_nativeSessionID);
                    Sdk.m_pthelper.loadpt();
                }
                await Sdk.initDSDK(args, Resolver, "");
                FWLogger.Logger.Performance(LORSAVANLogger.LORSAVANLoggerConfig.perfEnd, "");
            });
        }
        public async Task<bool> Initialize(PrinterExtensionEventArgs args)
        {
            // The ticket shown here is the event's ticket, which the OK path later validates and
            // commits.
            printpreferencewindow.DataContext = this;
            printpreferencewindow.printerExtensionEventArgs = args;
            printpreferencewindow.PrinterQueue = args.Queue;
            printpreferencewindow.displayedPrintTicket = args.Ticket;
            printer_name = args.Queue.Name;
            return true;
        }

        public override void OkButton_Click()
        {
            FWLogger.Logger.Info("Ok_button is clicked.", "");
            try
            {
                // A false result from showJWindow logs an error and closes the window without
                // committing anything.
                bool ret = (bool)JSON.JCall("showJWindow", new object[] { printer_name});
                if (!ret)
                {
                    FWLogger.Logger.Error("showJWindow failed.", "");
                    CloseWindow();
                    return;
                }
            }
            catch (Exception)
            {
            }
            try
            {
                JSON.JCall("writeLog", new object[] { "INFO", "", "UI Button is \"OK\"" });
                JSON.JCall("enableGreenButton", new object[] { "PreferencesUI" , "" });
                // Helper changes are committed first, then the displayed ticket is validated. The
                // result arrives in printTicket_ValidateCompleted.
                Sdk.m_pthelper.Commit();
                IPrintSchemaAsyncOperation asyncOp = printpreferencewindow.displayedPrintTicket.ValidateAsync();
                asyncOp.Completed += new EventHandler<PrintSchemaAsyncOperationEventArgs>(printTicket_ValidateCompleted);
                asyncOp.Start();
            }
            catch (Exception Err)
            {
                FWLogger.Logger.Error("Exception in the OKButton_Click...", "");
                CloseWindow();
            }
        }
        private void printTicket_ValidateCompleted(object sender, PrintSchemaAsyncOperationEventArgs e)
        {
            if (e.StatusHResult == PrintTicketValidStatus)
            {
                // The commit uses e.Ticket, the ticket returned by validation, not the displayed
                // one. It runs on the dispatcher thread, and its completion goes to
                // CommitCompleted.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    IPrintSchemaAsyncOperation asyncOp = printpreferencewindow.displayedPrintTicket.CommitAsync(e.Ticket);
                    asyncOp.Completed += new EventHandler<PrintSchemaAsyncOperationEventArgs>(CommitCompleted);
                    asyncOp.Start();
                }));
            }
            else
            {
                // On failure only a message is shown; the request stays open and the window is not
                // closed.
                this.Dispatcher.Invoke(new Action(() => MessageBox.Show(this,
                                    "The session ticket is not valid. Another session with " +
                                    "different printer settings might have committed a change.", 
                                    "Driver Error", MessageBoxButton.OK, MessageBoxImage.Hand)));
            }
        }
        private void CommitCompleted(object sender, PrintSchemaAsyncOperationEventArgs e)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                printpreferencewindow.printerExtensionEventArgs.Request.Complete();
            }));
            // Both this path and the Cancel path set requestCompleted after finishing the request
            // and before closing.
            this.requestCompleted = true;
            CloseWindow();
        }
        public override void CancelButton_Click()
        {
            FWLogger.Logger.Info("Cancel_button is clicked.", "");
            // The request is cancelled with code 1 and a fixed reason string before the window
            // closes.
            printpreferencewindow.printerExtensionEventArgs.Request.Cancel(1, "Closing the PT");
            this.requestCompleted = true;
            CloseWindow();
        }

        /// <summary>
        /// Saves a snapshot of the ticket and capabilities for initAPP to restore. updateCapability
        /// refreshes the capabilities before they are read. The method returns false and writes
        /// neither file when the ticket serializes to an empty string.
        /// </summary>
        public override bool savePT()
        {
            XElement saveElement = Sdk.m_pthelper.GetPrintTicketAsXNode();
            Sdk.m_pthelper.updateCapability();
            XElement capElement = Sdk.m_pthelper.getCapXML();
            string saveString = saveElement.ToString();
            string capString = capElement.ToString();
            if (saveString.Length > 0)
            {
                string UserPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                System.IO.File.WriteAllText(UserPath + "\\pt.xml", saveString);
                System.IO.File.WriteAllText(UserPath + "\\cap.xml", capString);
            }
            else return false;
            return true;
        }
        private void PreferenceMainGrid_MouseDown(object sender, MouseEventArgs e)
        {
            this.DragMove();
        }
        public override void CloseWindow()
        {
            FWLogger.Logger.Info("Close the Preference Window.", "");
            printpreferencewindow.CloseWindow();
            // The inner window is closed at once. Closing this window is queued with BeginInvoke,
            // so it happens after the current dispatcher work and does not block the caller.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.Close();
            }));
        }

        public override void showHidden()
        {
            printpreferencewindow.showHidden();
        }
    }
}
