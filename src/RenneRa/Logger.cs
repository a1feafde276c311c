/*
 * Appends JSON-RPC log messages to a per-session file, but only when enabled at construction.
 */
using System;
using System.IO;
using System.Management;
using System.Windows.Forms;

using RenneRa;

namespace RenneRa
{
  public class Logger : JsonRpcService
  {
    public Logger(string a_sessionId, string a_ns = "LOG", bool a_enable = false) : base(a_sessionId, a_ns, true, false)
    {
      m_enable = a_enable;
      m_logName = a_sessionId + "_debug.log";
      // Session "a:b" becomes "a_b_debug.log".
      foreach (var c in Path.GetInvalidFileNameChars()) 
      { 
        m_logName = m_logName.Replace(c, '_');
      }
      var logLoc = Environment.GetEnvironmentVariable("W5_REGISTRYDATA_PATH");
      // An unset variable leaves the name rooted at "/".
      m_logName = logLoc + "/" + m_logName;

    }

    [JsonRpcMethodAttribute("", "")]
    public bool message(string a_msg)
    {
      if (m_enable)
      {
        // Opened and closed per message, creating the file if absent.
        using (StreamWriter sw = File.AppendText(m_logName)) 
        {
           sw.WriteLine(a_msg);
        }
      }
      return true;
    }

    bool m_enable;        // enable file logging
    string m_logName;
  }
}
