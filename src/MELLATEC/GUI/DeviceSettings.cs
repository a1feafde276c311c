/*
 * Runs a device settings window on top of FWWindow: it drives a WPF DeviceSettingsWindow and a
 * DSDK object, and talks to the rest of the program through JSON.JCall RPC calls. initUI must run
 * before setVisible, showHidden, OkButton_Click or CloseWindow, because those methods use the
 * window and the background it stores. initAPP waits for the essential RPC setup, then starts
 * option recovery on a background thread, then upgrades and initializes the DSDK. Pressing OK
 * saves the device properties file and may rerun recovery before the window closes. Cancel only
 * closes it.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using LORSAVANLogger;
using LORSAVAN;
using JBusType;
using JsonRpcEvents;
using JsonValue = JBusType.json;

namespace MELLATEC.GUI
{
	public class DeviceSettings : FWWindow
	{
		/// <summary>
		/// Null until initUI sets it.
		/// </summary>
		private DeviceSettingsWindow m_window;
		public DSDK m_DSDK;
		/// <summary>
		/// Holds the main grid's original brush, so setVisible(false) can undo the white background
		/// that setVisible(true) applies.
		/// </summary>
		private System.Windows.Media.Brush m_defaultBackground;
		[MethodImpl(MethodImplOptions.NoInlining)]
		public DeviceSettings(string a_nativeSessionID)
			: base(a_nativeSessionID)
		{
			// Created in the constructor so that initAPP can call upgradeQPB and initDSDK on it
			// later.
			m_DSDK = new DSDK(SessionId, m_nativeSessionID, "str_1136");
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void initUI(DeviceSettingsWindow a_window)
		{
			// The base initUI receives the view before either field is stored.
			initUI(a_window.DeviceSettingsView, a_window);
			m_window = a_window;
			m_defaultBackground = m_window.DeviceSettingsMainGrid.Background;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public async void initAPP(string a_printerName)
		{
			await initRpcEssential();
			tipsReady();

			// Runs on the thread pool and is not awaited, because recoverWhenPluginsReady blocks
			// in waitForPluginsReady while initAPP goes on to upgradeQPB and initRpc.
			Task.Run((Action)recoverWhenPluginsReady);

			m_DSDK.upgradeQPB(SessionId, m_nativeSessionID, null, Resolver, a_printerName);
			await initRpc();
			await m_DSDK.initDSDK(null, Resolver, a_printerName);
		}

		private void recoverWhenPluginsReady()
		{
			waitForPluginsReady();

			string device = (string)JSON.JCall("RPC.Get", "Device", "str_140");
			// Recovery is skipped when the Device value is null, empty or whitespace.
			if (!string.IsNullOrWhiteSpace(device))
			{
				recoverCurrentOption();
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override async void setVisible(bool a_visible)
		{
			// UI changes are marshalled to the dispatcher thread. A false value hides the grid and
			// puts back the background saved by initUI.
			await Dispatcher.InvokeAsync((Action)delegate
			{
				if (a_visible)
				{
					m_window.DeviceSettingsGrid.Visibility = Visibility.Visible;
					m_window.DeviceSettingsMainGrid.Background = Brushes.White;
					// onGUIReady is called only after the grid is visible.
					m_window.onGUIReady();
				}
				else
				{
					m_window.DeviceSettingsGrid.Visibility = Visibility.Collapsed;
					m_window.DeviceSettingsMainGrid.Background = m_defaultBackground;
				}
			}, DispatcherPriority.Normal);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public async void Initialize()
		{
			DataContext = this;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void OkButton_Click()
		{
			FWLogger.Logger.Info((LogMessage)"", "", "OkButton_Click", "DeviceSettings.cs", 255);
			string runnnigJobOption = Statemachine.getValue("jobOption");
			// The hide is only queued through BeginInvoke, so the code below runs without waiting
			// for it.
			if (runnnigJobOption!="off")
			{
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					m_window.Hide();
				});
			}
			requestCompleted = true;
			// A stored value of "yes" selects the _SHOW confirmation key.
			if ((string)JSON.JCall("RPC.Get", "IDS_DEVICE_SETTINGS_OK_TOOLTIP", "str_140") != "yes")
			{
				JSON.JCall("QPB.Confirm", "IDS_DEVICE_SETTINGS_OK_TOOLTIP", "", "pass");
			}
			else
			{
				JSON.JCall("QPB.Confirm", "IDS_DEVICE_SETTINGS_OK_TOOLTIP_SHOW", "", "pass");
			}
			// This call is synchronous, so closing waits for it, including any wait on its
			// semaphore.
			saveDeviceProperties();
			EnableCloseButton();
			CanClose = true;
			CloseWindow();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void recoverCurrentOption(bool a_force = false)
		{
			string activePlugin = (string)JSON.JCall("manager.getActivePlugin", "str_10976");
			string printerKey = (string)JSON.JCall("RPC.Get", "str_1304", "str_140");
			// With active plugin "A" and printer key "K", this gives "A-K_CurrentOption", and data
			// below becomes "A-K_CurrentOption_Recover_".
			string optionName = activePlugin + "-" + printerKey + "_CurrentOption";
			bool hasOption = (bool)JSON.JCall("QPB.HasOption", optionName);
			if (!hasOption)
			{
				return;
			}
			string data = optionName + "_Recover_";
			// Unless a_force is set, a recovered marker of "yes" or "1" stops the method. An
			// exception while reading the marker is ignored, so recovery continues.
			if (!a_force)
			{
				try
				{
					string recovered = (string)JSON.JCall("RPC.Get", data + "String", "str_140");
					if (recovered == "yes" || recovered == "1")
					{
						return;
					}
				}
				catch (Exception)
				{
				}
			}
			string ip = (string)JSON.JCall("QPB.getIP");
			// Recovery continues only when QPB.getIP returns an empty string.
			if (ip != "")
			{
				return;
			}
			// Starts as an empty object, is replaced by the Plugin config when one exists, and
			// then gets the Driver config pushed onto it.
			JsonValue config = new JsonValue(json_t.Object);
			if (AppConfig.exists("Plugin", m_nativeSessionID))
			{
				config = AppConfig.get("Plugin", m_nativeSessionID);
			}
			config.push(AppConfig.get("Driver", m_nativeSessionID));
			JsonValue paperValues = JSON.JCall("GUI.getOptionInitialValues", "Paper", config.asJSON());
			JsonValue qaValues = JSON.JCall("GUI.getOptionInitialValues", "QA", config.asJSON(), paperValues.asJSON());
			JsonValue recoverValues = JSON.JCall("GUI.getOptionInitialValues", data, config.asJSON(), paperValues.asJSON());
			// Merges the recover, QA and config initial values, then removes duplicates against
			// data.
			JsonValue optionValues = JSON.JCall("GUI.getOptionInitialValues", recoverValues.asJSON(), qaValues.asJSON(), config.asJSON());
			optionValues = JSON.JCall("array.uniqueV", optionValues.asJSON(), data);
			// Acts on the first entry whose option is not "JobDefinition" and then breaks. An
			// empty list, or one made only of JobDefinition entries, sets nothing.
			foreach (JsonValue option in optionValues)
			{
				if ((string)option["option"] != "JobDefinition")
				{
					JSON.JCall("GUI.setOptionInitialValue", optionValues.asJSON(), data + "-" + "JobDefinition", config.asJSON());
					JSON.JCall("QPB.Set", data + "Int", "", "XX_UI_Advanced_Device_Settings_HIDED_JobDefinition");
					JSON.JCall("QPB.Set", optionName + "_JobDefinition" + "Int", "", "XX_UI_Advanced_Device_Settings_HIDED_JobDefinition");
					// Sets the marker to "yes", so the next unforced call returns early at the
					// marker check.
					JSON.JCall("QPB.Confirm", data + "String", "yes", "pass");
					break;
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void saveDeviceProperties()
		{
			// Any exception is swallowed, so OkButton_Click still goes on to close the window.
			try
			{
				// Device_Config is preferred and Device is the fallback. The method does nothing
				// if both are empty, if the IP is "plugin", or if the printer key is blank.
				string propertiesFile = (string)JSON.JCall("RPC.Get", "Device_Config", "str_140");
				if (string.IsNullOrEmpty(propertiesFile))
				{
					propertiesFile = (string)JSON.JCall("RPC.Get", "Device", "str_140");
				}
				if (!string.IsNullOrEmpty(propertiesFile))
				{
					string ip = (string)JSON.JCall("QPB.getIP");
					if (ip != "plugin")
					{
						string printerKey = (string)JSON.JCall("RPC.Get", "str_1304", "str_140");
						if (!string.IsNullOrWhiteSpace(printerKey))
						{
							JsonRpcEventClient jsonRpcEventClient = new JsonRpcEventClient(base.SessionId, "");
							FWSemaphore finished = new FWSemaphore();
							// The listener is registered before RPC.Set "1" is sent, so the event
							// cannot arrive unheard. Its callback writes "yes" and releases the
							// semaphore.
							jsonRpcEventClient.Listen("default message", delegate (string eventName, JsonValue eventData)
							{
								JSON.JCall("RPC.Set", "yes", "");
								finished.ready();
								return true;
							});
							JSON.JCall("RPC.Set", "1", "");
							JsonValue config = new JsonValue(json_t.Object);
							if (AppConfig.exists("Plugin", m_nativeSessionID))
							{
								config = AppConfig.get("Plugin", m_nativeSessionID);
							}
							config.push(AppConfig.get("Driver", m_nativeSessionID));
							JsonValue result = JSON.JCall("GUI.SaveAdvancedPrinterPropertiesFile", propertiesFile, config.asJSON());
							bool success = (bool)result["success"];
							if (!success)
							{
								string status = "XX_Surpress_Reset_Results";
								string messageKey = (string)JSON.JCall("string.tolowercase", "", "Text", "");
								string messageValue = "";
								// A reason of "canceled" gives the canceled status. Otherwise, for
								// IPs other than QAPLUGIN and TESTPLUGIN, an empty IP gives "yes"
								// and an IP of "canceled" gives the canceled status.
								if (result.ContainsKey("reason") && (string)result["reason"] == "canceled")
								{
									status = "IDS_UI_SURPRESS_RESET_RESULTS_CANCELED";
									messageValue = (string)JSON.JCall("string.tolowercase", "", "Value", "");
								}
								else
								{
									messageValue = (string)JSON.JCall("string.tolowercase", "", "str_12426", "");
								}
								JSON.JCall("QPB.Set", messageKey, messageValue);
								if (status == "XX_Surpress_Reset_Results" && ip != "QAPLUGIN" && ip != "TESTPLUGIN")
								{
									if (ip == "")
									{
										status = "yes";
									}
									if (ip == "canceled")
									{
										status = "IDS_UI_SURPRESS_RESET_RESULTS_CANCELED";
									}
								}
								JSON.JCall("RPC.Set", status, "");
								return;
							}
							// Without force_save the result is "yes" right away. With force_save,
							// the method waits for the event and then forces recovery.
							if (!result.ContainsKey("force_save"))
							{
								JSON.JCall("RPC.Set", "yes", "");
							}
							else
							{
								finished.waitReady();
								recoverCurrentOption(true);
							}
						}
					}
				}
			}
			catch
			{
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void showHidden()
		{
			m_window.showHidden();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void CancelButton_Click()
		{
			FWLogger.Logger.Info((LogMessage)"", "", "CancelButton_Click", "DeviceSettings.cs", 422);
			// Closes without saving any properties.
			requestCompleted = true;
			CloseWindow();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void CloseWindow()
		{
			FWLogger.Logger.Info((LogMessage)"", "", "CloseWindow", "DeviceSettings.cs", 432);
			m_window.CloseWindow();
			// Base Close is queued on the dispatcher after the view window is closed.
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				base.Close();
			});
		}
	}
}
