/*
 * Exposes JSON-RPC methods tied to one window session so the page script and the native window can
 * call each other. Outgoing calls go through JCallInternal, which runs a request object as script
 * in the window and, for synchronous calls, blocks on a queue entry until JCallResponse delivers
 * the result for the same id. Blocking methods hand off through semaphore signals: ReadyWaitAsync
 * waits for SignalReady, showMessageBox waits for messageDlgClosed or signalMsgboxClose, and
 * showDialogWindow waits for initDialogWindow or the OnDialogReady event. The button, close-button
 * and dialog methods pass their action on to the window or to the session handler.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using LORSAVANLogger;
using RenneRa;
using JBusType;
using JsonRpcEvents;
using twD4nHygQKlRSIpb3Y;
using json = JBusType.json;

namespace LORSAVAN;

public class JsonRpcRafInterface : JsonRpcService
{
	/// <summary>
	/// One pending outgoing call: the id it was sent with, a semaphore the sender waits on, and the
	/// response stored before that semaphore is released.
	/// </summary>
	public class RAFResponseQEntry
	{
		private string _id;

		private SemaphoreSlim _waitPoint;

		private string _response;

		public string id
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return _id;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				_id = value;
			}
		}

		public SemaphoreSlim waitPoint
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return _waitPoint;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				_waitPoint = value;
			}
		}

		public string response
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return _response;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				_response = value;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public RAFResponseQEntry(string a_id = "")
		{
			id = a_id;
			// Count starts at 0, so the first WaitAsync blocks; the maximum of 1 matches the
			// single Release that Complete performs.
			waitPoint = new SemaphoreSlim(0, 1);
			response = null;
		}
	}

	/// <summary>
	/// Maps request-id strings to waiting entries; it is shared between the sending task and the
	/// thread delivering results, so every access locks the dictionary.
	/// </summary>
	public class RAFResponseQ
	{
		private Dictionary<string, RAFResponseQEntry> entries;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public RAFResponseQEntry Add(string a_id, uint a_timeoutms = uint.MaxValue)
		{
			RAFResponseQEntry rAFResponseQEntry = new RAFResponseQEntry(a_id);
			lock (entries)
			{
				// Dictionary.Add throws ArgumentException if the same id is already pending, and
				// no entry is returned.
				entries.Add(a_id, rAFResponseQEntry);
				return rAFResponseQEntry;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool Complete(string a_id, string a_req)
		{
			RAFResponseQEntry value;
			lock (entries)
			{
				if (entries.ContainsKey(a_id))
				{
					value = entries[a_id];
					// Stored before Release so that the waiter in JCallInternal reads the value
					// after it wakes.
					value.response = a_req;
					value.waitPoint.Release();
				}
				// Removing after the release means a later result for the same id finds no entry
				// and is dropped; an unknown id releases nothing and the call still returns true.
				entries.Remove(a_id);
			}
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public RAFResponseQ()
		{
			entries = new Dictionary<string, RAFResponseQEntry>();
		}
	}

	private readonly FWWindow window;

	private readonly string jsonrpcSessionId;

	private readonly RAFResponseQ responseQ;

	/// <summary>
	/// Starts at 1; Interlocked.Increment returns the new value, so subtracting 1 hands out 1, 2, 3
	/// and so on, each to exactly one caller.
	/// </summary>
	private int nextRequestId;

	/// <summary>
	/// Released by SignalReady and waited on by ReadyWaitAsync.
	/// </summary>
	private FWSemaphore readySignal;

	private JsonRpcEventClient eventClient;

	private string nativeSessionId;

	private FWSemaphore messageBoxSignal;

	private FWSemaphore dialogReadySignal;

	/// <summary>
	/// Set to true only in showDialogWindow and never set back to false here, so once enabled it
	/// stays on for this instance.
	/// </summary>
	private bool useDialogWindow;

	/// <summary>
	/// Holds the button id reported by the page, or the default string assigned in the constructor
	/// and in signalMsgboxClose.
	/// </summary>
	private string messageBoxResult;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public JsonRpcRafInterface(FWWindow a_window, string a_jsonrpcSessionId, string a_nativeSessionID, string a_ns = "RAF")
		: base(a_jsonrpcSessionId, a_ns, true, false)
	{
		responseQ = new RAFResponseQ();
		nextRequestId = 1;
		readySignal = new FWSemaphore();
		messageBoxSignal = new FWSemaphore();
		dialogReadySignal = new FWSemaphore();
		messageBoxResult = oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10148);
		window = a_window;
		jsonrpcSessionId = a_jsonrpcSessionId;
		nativeSessionId = a_nativeSessionID;
		// The event client uses the window's session id; initDialogWindow relies on it to hear the
		// dialog-ready event.
		eventClient = new JsonRpcEventClient(a_window.SessionId, "");
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SignalReady()
	{
		readySignal.ready();
	}

	[JsonRpcMethodAttribute("", "")]
	[MethodImpl(MethodImplOptions.NoInlining)]
	public json ReadyWaitAsync()
	{
		FWLogger.Logger.Performance(oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10156), "", oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10208), oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10240), 119);
		Handler JSON = Handler.GetSessionHandler(jsonrpcSessionId);
		json json = new json(json_t.Object);
		// Blocks the RPC thread until SignalReady; no handler call is made before that.
		readySignal.waitReady();
		// The background task picks one of two handler calls based on a string result, then passes
		// the chosen result through asJSON to a third call; the calling thread collects four other
		// fields meanwhile.
		Task<json> task = Task.Run((Func<json>)delegate
		{
			json selected;
			if ((string)JSON.JCall(oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(2164), oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(15608), oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(2208)) == oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(52))
			{
				selected = JSON.JCall(oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(2164), oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(15686), oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(4180));
			}
			else
			{
				selected = JSON.JCall(oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(2164), oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(15772), oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(4180));
			}
			return JSON.JCall(oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(15858), selected.asJSON());
		});
		json[oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10442)] = isMetro();
		json[oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10460)] = JSON.JCall(oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(5156), new json(json_t.Object));
		json[oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10490)] = JSON.JCall(oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(5200));
		json[oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10518)] = JSON.JCall(oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10546));
		// Wait rethrows any failure from the background calls as an AggregateException; the result
		// is added last.
		task.Wait();
		json[oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10588)] = task.Result;
		FWLogger.Logger.Performance(oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10618), "", oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10208), oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10240), 138);
		return json;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	[JsonRpcMethodAttribute("", "")]
	public string JCall(string a_method, json a_param1, json a_param2)
	{
		return JCallInternal(a_method, a_param1, a_param2);
	}

	[JsonRpcMethodAttribute("", "")]
	[MethodImpl(MethodImplOptions.NoInlining)]
	public string JCallAsync(string a_method, json a_param1, json a_param2)
	{
		return JCallInternal(a_method, a_param1, a_param2, sync: false);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private string JCallInternal(string a_method, json a_param1, json a_param2, bool sync = true)
	{
		// The work runs on a pool task; in async mode the caller returns "" at once while the task
		// continues on its own.
		Task<string> task = Task.Run(async delegate
		{
			RAFResponseQEntry entry = null;
			int requestId = 0;
			// One method name skips id allocation: it is sent with id 0 and has no queue entry, so
			// it never waits for a reply.
			if (a_method != oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(4322))
			{
				// Each concurrent call takes its own id.
				requestId = Interlocked.Increment(ref nextRequestId) - 1;
				// The entry is registered before the script runs, so a reply that arrives quickly
				// still finds it.
				entry = responseQ.Add(requestId.ToString());
			}
			json request = new json(json_t.Object);
			request[oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(15912)] = oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(15930);
			request[oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(6472)] = a_method;
			json parameters = new json(json_t.Array);
			parameters.push_back(a_param1);
			parameters.push_back(a_param2);
			request[oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(6328)] = parameters;
			request[oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(1622)] = requestId;
			string eval = request.stringify(false);
			// In async mode an entry is still registered and is removed only when JCallResponse
			// arrives for its id.
			await window.runScript(oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(6290), eval);
			if (entry != null && sync)
			{
				// The int.MaxValue millisecond timeout is roughly 24.8 days, so in practice the
				// task waits until Complete releases it.
				await entry.waitPoint.WaitAsync(int.MaxValue);
				return entry.response;
			}
			return "";
		});
		try
		{
			if (sync)
			{
				task.Wait();
				return task.Result;
			}
			return "";
		}
		catch (Exception ex)
		{
			// Because Wait wraps failures, the message returned here is that of the
			// AggregateException, and it reaches the caller in place of a result.
			return ex.Message;
		}
	}

	[JsonRpcMethodAttribute("", "")]
	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool JCallResponse(int id, string result)
	{
		try
		{
			responseQ.Complete(id.ToString(), result);
			return true;
		}
		catch (Exception ex)
		{
			FWLogger.Logger.Error(oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10666) + id + oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10698) + result + oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10704) + ex.Message, "", oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10714), oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10240), 238);
			return false;
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	[JsonRpcMethodAttribute("", "")]
	public bool isMetro()
	{
		return false;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	[JsonRpcMethodAttribute("", "")]
	public bool okClick()
	{
		// Only notifies the page through the session handler and returns immediately; the window's
		// own OK handling is reached through okClickFinally.
		Handler.GetSessionHandler(jsonrpcSessionId).JCallAsync(oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(5108), oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10744), "");
		return true;
	}

	[JsonRpcMethodAttribute("", "")]
	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool cancelClick()
	{
		Handler.GetSessionHandler(jsonrpcSessionId).JCallAsync(oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(5108), oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10774), "");
		return true;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	[JsonRpcMethodAttribute("", "")]
	public bool cancelClickFinally()
	{
		FWLogger.Logger.Info(oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10812), "", oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10812), oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10240), 298);
		window.CancelButton_Click();
		return true;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	[JsonRpcMethodAttribute("", "")]
	public bool okClickFinally()
	{
		FWLogger.Logger.Info(oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10852), "", oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10852), oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10240), 312);
		window.OkButton_Click();
		return true;
	}

	[JsonRpcMethodAttribute("", "")]
	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool disableClose()
	{
		// Greys out the close button and also sets CanClose, so the window's close handling sees
		// the same state.
		window.DisableCloseButton();
		window.CanClose = false;
		return true;
	}

	[JsonRpcMethodAttribute("", "")]
	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool enableClose()
	{
		window.EnableCloseButton();
		window.CanClose = true;
		return true;
	}

	[JsonRpcMethodAttribute("", "")]
	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool changeWindowInternalHeight(int newHeight)
	{
		return window.changeWindowInternalHeight(newHeight);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	[JsonRpcMethodAttribute("", "")]
	public bool messageDlgClosed(string btnId)
	{
		// Stored before ready so that showMessageBox reads the new value once it wakes.
		messageBoxResult = btnId;
		messageBoxSignal.ready();
		return true;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	[JsonRpcMethodAttribute("", "")]
	public string showMessageBox(string message, string btnType, bool autoClose)
	{
		Handler sessionHandler = Handler.GetSessionHandler(jsonrpcSessionId);
		json json = new json(json_t.Object);
		json[oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(6390)] = message;
		json[oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10884)] = btnType;
		json[oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10902)] = autoClose;
		window.MessageBoxOn = true;
		sessionHandler.JCallAsync(oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(5108), oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10924), json);
		messageBoxSignal.waitReady();
		window.MessageBoxOn = false;
		sessionHandler.JCallAsync(oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(5108), oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10956), messageBoxResult);
		return messageBoxResult;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void signalMsgboxClose()
	{
		// Resets to the constructor's default first, so a close from the native side unblocks
		// showMessageBox with that default in place of a button id.
		messageBoxResult = oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(10148);
		messageBoxSignal.ready();
	}

	[JsonRpcMethodAttribute("", "")]
	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool showDialogWindow(string id)
	{
		// Both conditions are needed: the setting must exist for this native session and must
		// equal the expected string.
		if (AppConfig.exists(oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(11000), nativeSessionId) && (string)AppConfig.get(oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(11000), nativeSessionId) == oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(52))
		{
			useDialogWindow = true;
		}
		Handler sessionHandler = Handler.GetSessionHandler(jsonrpcSessionId);
		initDialogWindow();
		// Without the dialog window this returns at once, because initDialogWindow has already
		// released the signal; with it, the wait lasts until OnDialogReady runs.
		dialogReadySignal.waitReady();
		if (useDialogWindow)
		{
			sessionHandler.JCallAsync(oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(5108), oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(11030), new json(json_t.Object));
		}
		sessionHandler.JCallAsync(oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(5108), oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(11082), id);
		return true;
	}

	[JsonRpcMethodAttribute("", "")]
	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool initDialogWindow()
	{
		if (useDialogWindow)
		{
			// The listener is registered before initDiagWindow so that a ready event raised while
			// the window is being set up is not missed.
			eventClient.Listen(oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(11120), new Func<string, json, bool>(OnDialogReady));
			window.initDiagWindow();
		}
		else
		{
			dialogReadySignal.ready();
		}
		return true;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	[JsonRpcMethodAttribute("", "")]
	public bool dialogVisible()
	{
		window.setDialogVisible();
		return true;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	[JsonRpcMethodAttribute("", "")]
	public bool closeDialog()
	{
		Handler sessionHandler = Handler.GetSessionHandler(jsonrpcSessionId);
		// The native dialog is closed first; the page is told afterwards and is not waited on.
		window.closeDialogWindow();
		sessionHandler.JCallAsync(oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(5108), oPycpW91y0ZSMPMyTO.A1BWZ4C3Gt(11156), new json(json_t.Object));
		return true;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	[JsonRpcMethodAttribute("", "")]
	public bool bringDialogToFront()
	{
		window.bringDialogToFront();
		return true;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private bool OnDialogReady(string a_event, json a_param)
	{
		dialogReadySignal.ready();
		return true;
	}
}
