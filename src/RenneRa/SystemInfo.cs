using System;
using System.IO;
using System.Net;
using System.Management;
using System.Linq;
using System.Windows.Forms;

using RenneRa;

using Type = JBusType.json_t;
using Value = JBusType.json;

namespace RenneRa
{
  public class SystemInfo : JsonRpcService
  {
    public SystemInfo(string a_jsonrpcSessionId = "", string a_ns = "SYSTEM") : base(a_jsonrpcSessionId, a_ns, true,false)
    {
      m_info = new JBusType.json(JBusType.json_t.Array);
      m_handler = Handler.GetSessionHandler(a_jsonrpcSessionId);
    }
    
    [JsonRpcMethodAttribute("", "")]
    public string getDomainName()
    {
      return Environment.ExpandEnvironmentVariables("%USERDOMAIN%");
    }

    [JsonRpcMethodAttribute("", "")]
    public string getIPAddress()
    {
      IPAddress[] localIPs = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
      return localIPs.First(f => f.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToString();
    }

    [JsonRpcMethodAttribute("", "")]
    // Returns a Universal Unique Identifier (UUID) that will
    // be used to group all the files sent to the same submission.
    public string getSubmissionLocation()
    {
      Guid uuid = Guid.NewGuid();
      // Convert to the .Net string format specifier D.
      string uuidAsString = uuid.ToString("D");
      return uuidAsString.Substring(0,22) + uuidAsString.Substring(23,uuidAsString.Length-24);
    }

    [JsonRpcMethodAttribute("", "")]
    public bool getPrivacyAllowed()
    {
      return true;
    }

    [JsonRpcMethodAttribute("", "")]
    // Returns a JSON string containing system specs and their values.
    // The function uses multiple Microsoft Windows API libraries for WMI,
    // Windows Update, and .NET based System Management to gather its results.  
    public string info()
    {
      if (m_info.getType() != Type.Array)
      {
        return m_info.stringify(false);
      }
      else
      {
        m_info = new JBusType.json(Type.Object);

        string driveUS = "";
        string queryString0 = "SELECT Caption FROM Win32_OperatingSystem";
        ManagementObjectSearcher searcher0 = new ManagementObjectSearcher(queryString0);
        
        foreach (ManagementObject wmi_HD in searcher0.Get())
        {
          driveUS = wmi_HD["Caption"].ToString();
          break;
        }

        string is64Bit = "X86";
        if (Environment.Is64BitOperatingSystem)
        {
          is64Bit = "AMD64";
        }

        m_info["os"] = driveUS + ";" + is64Bit;

        // provides us with the specific major and build version numbers
        m_info["osversion"] = getOSVersion() + ";" + Environment.OSVersion.ServicePack;
      
        var updateSession = new WUApiLib.UpdateSession() as WUApiLib.IUpdateSession;
        var updateSearcher = updateSession.CreateUpdateSearcher() as WUApiLib.IUpdateSearcher;

        var count = updateSearcher.GetTotalHistoryCount();
       
        if (count == 0)
        {
          m_info["lastupdated"] = "Not Yet Updated";
        }
        else
        {
          // Note this returns the last downloaded update to the machine, we 
          // use this as its also good for confirming a machine had an update happen.
          var updatesHistory = updateSearcher.QueryHistory(0, count);
          m_info["lastupdated"] = String.Format("{0}", updatesHistory[0].Date).Replace("/", "-");
        }

        m_info["cpu"] = new JBusType.json(Type.Object);
        // get CPU L2 cache size
        string queryString1 = "Win32_Processor";
        JBusType.json cpu = ConvertAttrToJson(queryString1);
        m_info["cpu"]["l2cachesize"] = cpu["L2CacheSize"];

        string queryString2 = "Win32_PhysicalMemory";
        // Every installed module counts toward the total.
        double memory = 0;
        foreach (ManagementObject module in new ManagementClass(queryString2).GetInstances())
        {
          memory += Convert.ToDouble(module["Capacity"]);
        }
        string memoryGb = (memory / 1073741824.0).ToString();
        m_info["cpu"]["memory"] = memoryGb.Substring(0, Math.Min(5, memoryGb.Length)) + " Gb";

        System.IO.DriveInfo[] drives = System.IO.DriveInfo.GetDrives();
        if (drives.Length > 0)
        {
          var d = drives[0];
          var disk = "Drive: " + d.Name + ";" + d.DriveFormat + " - " + (d.TotalSize / 1073741824).ToString() + " GB (" + (d.TotalFreeSpace / 1073741824).ToString() + " GB Free);";
          m_info["cpu"]["disk"] = disk;
        }
        return m_info.stringify(false);
      }
    }

    private JBusType.json ConvertAttrToJson(string queryString)
    {
      JBusType.json json = new JBusType.json(JBusType.json_t.Object);

      var mgmtClass = new ManagementClass(queryString);
      var managementObjectSet = mgmtClass.GetInstances();
      var propertyDataCollection = mgmtClass.Properties;
      
      foreach (var wmi_HD in managementObjectSet)
      {
        foreach (var details in propertyDataCollection)
        {
          try
          {
            var varValue = wmi_HD.Properties[details.Name].Value ;
            var convertedValue = varValue.ToString();
            json[details.Name] = convertedValue;
          }
          catch{}
        }
      }
      return json;
    }

    [JsonRpcMethodAttribute("", "")]
    public string getOSVersion() 
    {
      return Environment.OSVersion.VersionString;
    }

    Value m_info;
    Handler m_handler;
  }
}
