/*
 * Loads plugin package entries from a cached manifest, turns each into a Plugin, and installs or
 * uninstalls them through calls on a JSON-RPC session handler. Load builds one Plugin per manifest
 * entry. The constructor copies fields out of the entry and records the version in a static
 * name-to-version table. It then either takes the resource list from the entry or fills it on a
 * background task. Install checks the API version and each required plugin's version against that
 * shared table before any archive call, so a plugin that others depend on must be constructed
 * first. The explicit json conversion returns the stored entry with localizations resolved and
 * current state merged in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using RenneRa;
using JBusType;
using JBusCore;
using ibUKpwbY6rPNcycdxl;
using System.Runtime.CompilerServices;
using FWLogger;

namespace LORSAVAN
{
  public class Plugin : JsonRpcService
  {
    public delegate void InstalledDelegate(Plugin a_plugin);

    /// <summary>
    /// Shared by every instance: each constructor writes its Name and Version here, and Install
    /// reads it to check dependencies. A later plugin with the same Name overwrites the earlier
    /// version.
    /// </summary>
    public static Dictionary<string, Version> PluginVersions = new Dictionary<string, Version>();
    /// <summary>
    /// -1 means not fetched yet; the first Install asks the session for "system.getversion" and
    /// keeps the parsed number for all later plugins.
    /// </summary>
    public static int APIVersion = -1;

    private readonly Handler m_jsonrpcSessionHandler;
    private readonly ResourceCache m_resourceCache = new ResourceCache();
    private json m_globalResources;
    /// <summary>
    /// After construction this holds the raw manifest entry; the Status setter, Install and
    /// getLocalizedManifest write back into it, so the json conversion reflects those changes.
    /// </summary>
    private json m_data = new json(json_t.Array);

    /// <summary>
    /// Filled only when Uninstall runs for the "Default" plugin, from the "PackageManager"
    /// constants; the json conversion copies it out.
    /// </summary>
    public json UserDataSettings = new json(json_t.Array);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<Plugin> Load(string cacheUri, string a_packageType, string a_jsonrpcSessionId)
    {
      List<Plugin> plugins = new List<Plugin>();
      json manifest = PluginCache.getManifest(cacheUri, a_packageType);

      for ( int i = 0; i < manifest.Count(); i++)
      {
        json data = manifest[i];

        // An entry that throws during construction is logged and skipped, so the returned list can
        // be shorter than the manifest while the remaining entries still load.
        try
        {
          Plugin p = new Plugin(data, a_jsonrpcSessionId);
          plugins.Add(p);
        }
        catch (Exception exc)
        {
          FWLogger.Logger.Error((json)exc.Message, "");
        }
      }
      return plugins;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Plugin(json a_data, string a_jsonrpcSessionId)
    {
      m_jsonrpcSessionHandler = Handler.GetSessionHandler(a_jsonrpcSessionId);

      // Name and Id always hold the same value.
      Name = Id = (string)(a_data["Id"]);
      Archive = (string)(a_data["Archive"]);
      Files = (a_data["Files"]);
      
      string path = (string)(a_data["Path"]);

      // extract a relative path e.g. system/xml/file.ext => system/xml; file.ext => ""
      RelPath = path.Substring(0, Math.Max(0, path.LastIndexOf('/')));

      // Location is set only when both keys are present; otherwise it stays null.
      if (a_data.ContainsKey("Container") && a_data.ContainsKey("Path"))
      {
        Location = (string)a_data["Container"] + RelPath;
      }

      if (a_data.ContainsKey("Metadata"))
      {
        Metadata = a_data["Metadata"];
        json metadata = Metadata;
        // Metadata requirements: "plugin" maps plugin names to minimum version strings, and "api"
        // is a string parsed as an integer. A non-numeric api value is swallowed and leaves
        // MinimumVersionAPI at 0.
        if(metadata.ContainsKey("stcwminrequirements"))
        {
          json min = Metadata["stcwminrequirements"];
          if (min.ContainsKey("plugin"))
          {
            json plugin = min["plugin"];
            MinimumVersionPlugin = plugin;
          }
          if (min.ContainsKey("api"))
          {
            try
            {
              string api = (string)min["api"];
              MinimumVersionAPI = int.Parse(api);
            }
            catch (Exception) { }
          }
        }
      }
      else
      {
        Metadata = new json(json_t.Object);
      }

      // System.Version throws on a malformed string, so such an entry is dropped by Load before
      // its name reaches PluginVersions.
      Version = new Version((string)(a_data["Version"]));

      PluginVersions[Name] = Version;
      
      MD5 = (string)(a_data["MD5"]);
      Type = (string)(a_data["Type"]);

      // With a "Resource" entry the list is taken as given; otherwise it starts as Null and
      // updateGlobalResource runs on a thread-pool task, concurrently with the rest of
      // construction and any later reads.
      if (a_data.ContainsKey("Resource"))
      {
        m_globalResources = a_data["Resource"];
        m_resourceCache.CeNIsrgyj();
      }
      else
      {
        m_globalResources = new json(json_t.Null);
        Task.Run(() => { updateGlobalResource(); });
      }
      
      // Top-level keys in the entry override requirements taken from metadata above.
      if (a_data.ContainsKey("MinimumVersionPlugin"))
      {
        MinimumVersionPlugin = a_data["MinimumVersionPlugin"];
      }
      if (a_data.ContainsKey("MinimumVersionAPI"))
      {
        MinimumVersionAPI = (int)a_data["MinimumVersionAPI"];
      }

      if (a_data.ContainsKey("Types"))
      {
        Types = (string)(a_data["Types"]);
      }

      // Defaults to "Available" unless the entry carries its own Status.
      m_status = "Available";
      if (a_data.ContainsKey("Status"))
      {
        m_status = (string)(a_data["Status"]);
      }
      m_data = a_data;
    }

    public string Name
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      private set;
    }

    public string Id
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      private set;
    }

    public string Archive
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      private set;
    }

    public json Files
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      private set;
    }

    public string Location
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      private set;
    }

    public json Metadata
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      private set;
    }

    public Version Version
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      private set;
    }

    public string MD5
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      private set;
    }

    public string Type
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      private set;
    }

    public json MinimumVersionPlugin = new json(json_t.Object);

    public int MinimumVersionAPI = 0;

    public string Types;

    public string RelPath
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      private set;
    }

    private string m_status;
    public string Status
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get
      {
        return m_status;
      }
      [MethodImpl(MethodImplOptions.NoInlining)]
      set
      {
        // Keeps m_data in step, so the serialized entry carries the new status.
        m_status = value;
        m_data["Status"] = (json)value;
      }
    }

    public event InstalledDelegate OnBeginInstall = null;
    public event InstalledDelegate OnInstalled = null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task<bool> Install(string a_dest, bool a_copyArchive = false, bool a_loadArchive = false)
    {
      // Built from Location at call time, before a copy install moves Location.
      string source = Location + "/" + Archive;

      if (APIVersion == -1)
      {
        APIVersion = int.Parse((string)m_jsonrpcSessionHandler.JCall("system.getversion", new object[] { }));
      }

      // For example, APIVersion 3 against MinimumVersionAPI 4 logs a warning and returns false,
      // and no install event fires.
      if (APIVersion < MinimumVersionAPI)
      {
        FWLogger.Logger.Warning((json)(Name + ": FW is outdated (" + APIVersion + " / " + MinimumVersionAPI + "). Install it later."), "");
        return false;
      }

      // Each required plugin must already be in PluginVersions at or above the required version; a
      // requirement "1.2" against a loaded 1.1.5 fails because 1.1.5 < 1.2.
      foreach (jsonPair jp in MinimumVersionPlugin)
      {
        if ( false == PluginVersions.ContainsKey(jp.key) || PluginVersions[jp.key] < new Version((string)jp.value) )
        {
          FWLogger.Logger.Warning((json)(jp.key + ": supporting plugin is outdated (" + (PluginVersions.ContainsKey(jp.key) ? PluginVersions[jp.key].ToString() : "none") + " / " + (string)jp.value + "). Install it later."), "");
          return false;
        }
      }

      // Fires only after all version checks pass, and sits outside the try, so an exception from a
      // handler leaves Install instead of being logged.
      if (OnBeginInstall != null)
      {
        OnBeginInstall(this);
      }

      try
      {
        // Without copying, the archive is handled in place: with WebpackEnabled true it is loaded
        // under "JBusData/<Id>/"; otherwise "system.deleteArchive" is called with the Id and
        // source.
        if (false == a_copyArchive)
        {
          if (Metadata.ContainsKey("WebpackEnabled") && (bool)Metadata["WebpackEnabled"])
          {
            await m_jsonrpcSessionHandler.JCallAsync("system.loadArchive", new object[] { source, "JBusData/" + Id + "/", "WebpackExtendableBinary" }).ConfigureAwait(false);
          }
          else
          {
            await m_jsonrpcSessionHandler.JCallAsync("system.deleteArchive", new object[] { Id, source }).ConfigureAwait(false);
          }
        }
        else
        {
          // For example, a_dest "plugins/" and RelPath "system/xml" give "plugins/system/xml/".
          // The entry's Location and ArchiveLocation are updated before the bridge's "CreateFile"
          // receives it.
          string location = a_dest + RelPath + "/";

          JBusBridge jbusBridge = new JBusBridge("Package");

          m_data["Location"] = (json)(location + "package/package.json");
          m_data["ArchiveLocation"] = (json)(location + Archive);

          var result = (json)jbusBridge.JCall("CreateFile", new List<JSON>
          {
            m_data.asJSON(),
            new JSON(location)
          });

          // From here on Location names the copy, so a later Install builds its source from the
          // new place.
          Location = location;

          FWLogger.Logger.Info((json)(Name + " is installed to " + location), "");

          if (a_loadArchive)
          {
            if ( Metadata.ContainsKey("WebpackEnabled") && (bool)Metadata["WebpackEnabled"] )
            {
              await m_jsonrpcSessionHandler.JCallAsync("system.loadArchive", new object[] { Location + Archive, "JBusData/" + Id + "/", "WebpackExtendableBinary" });
            }
            else
            {
              await m_jsonrpcSessionHandler.JCallAsync("system.deleteArchive", new object[] { Id, source }).ConfigureAwait(false);
            }          
          }
        }

        // Runs inside the try, so a throwing handler is logged and Install returns false.
        if (OnInstalled != null)
        {
          OnInstalled(this);
        }
      }
      catch (Exception exc)
      {
        // Any failing call ends here with false, possibly after OnBeginInstall has already fired.
        FWLogger.Logger.Error((json)exc.Message, "");
        return false;
      }

      return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task<bool> Uninstall(string a_location)
    {
      // For example, a_location "JBusData/", Types "plugins" and Id "Foo" give
      // "JBusData/plugins/Foo/"; a null Types concatenates as empty.
      string path = a_location + Types + "/" + Id + "/";

      FWLogger.Logger.Info((json)("Uninstalling: " + path), "");

      // The "Default" plugin unloads its archive from the matching "dynamic_modules/" path, saves
      // the PackageManager constants into UserDataSettings, then reloads constants.json and its
      // package.json.
      if ( Id.Equals("Default") )
      {
        await m_jsonrpcSessionHandler.JCallAsync("system.loadArchive", new object[] { path.Replace("JBusData/", "dynamic_modules/") + Archive, "unload", "WebpackExtendableBinary" }).ConfigureAwait(false);

        UserDataSettings = await m_jsonrpcSessionHandler.JCallAsync("system.getConstants", new object[] { "PackageManager", "" });

        await m_jsonrpcSessionHandler.JCallAsync("system.loadArchive", new object[] { "constants.json", "", "false" });
        await m_jsonrpcSessionHandler.JCallAsync("system.loadArchive", new object[] { path + "package/package.json", "", "false" });
      }
      else
      {
        await m_jsonrpcSessionHandler.JCallAsync("system.loadArchive", new object[] { path, "", "false" });
      }

      return true;
    }

    /// <summary>
    /// The plugin's global resource map: wildcard to the files it names.
    /// </summary>
    public json GlobalResourceFiles
    {
      get { return getGlobalResource(); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public json getGlobalResource()
    {
      m_resourceCache.xdr3fCW9b();
      return m_globalResources;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void updateGlobalResource()
    {
      List<string> wildcards = new List<string>();

      // Wildcards come only from Metadata.Connect.SdkFiles.globals; if any level is missing,
      // nothing is appended.
      if (Metadata.ContainsKey("Connect") && Metadata["Connect"].ContainsKey("SdkFiles") && Metadata["Connect"]["SdkFiles"].ContainsKey("globals"))
      {
        json globals = Metadata["Connect"]["SdkFiles"]["globals"];
        for (int i = 0; i < globals.Count(); i++)
        {
          string item = (string)globals[i];
          wildcards.Add(item);
        }
      }

      if (wildcards.Count() > 0)
      {
        foreach (string item in wildcards)
        {
          // Entries without '*' are appended as written, even if absent from Files. Patterns are
          // tested against each name in Files, and every match is appended, so a file matched by
          // two patterns appears twice. A file that throws during matching is skipped.
          if (item.IndexOf('*') == -1)
          {
            m_globalResources.push_back((json)item);
          }
          else
          {
            WildcardToRegexBuilder regexBuilder = new WildcardToRegexBuilder(item);
            foreach (json file in Files)
            {
              try
              {
                string fKey;
                if (regexBuilder.buildKey((string)file, out fKey))
                {
                  m_globalResources.push_back(file);
                }
              }
              catch (Exception) { }
            }
          }
        }
      }

      m_resourceCache.CeNIsrgyj();
    }

    /* Returns manifest for package manger (with resolved localizations) */
    [MethodImpl(MethodImplOptions.NoInlining)]
    public json getLocalizedManifest()
    {
      if (Metadata.ContainsKey("languages"))
      {
        // For each language with a description, dictionary references are resolved through
        // "dict.get".
        json aLanguages = Metadata["languages"];

        for (int i = 0; i < aLanguages.Count(); i++)
        {
          json json_lan = aLanguages[i];

          if (json_lan.ContainsKey("description"))
          {
            string desc = (string)json_lan["description"];
            if (desc.Contains("dictionary://"))
            {
              desc = (string)m_jsonrpcSessionHandler.JCall("dict.get", new object[] { desc, "" });
            }
            if (!(desc.Contains("dictionary://")) || !(json_lan.ContainsKey("nativeDesc")))
            {
              json_lan["nativeDesc"] = (json)desc;
            }
          }
        }
      }

      return m_data;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public json getPluginNameInfo()
    {
      // Stays Null when there are no languages; a language lacking key or description is skipped.
      json pluginNameInfo = new json(json_t.Null);

      if(m_data["Metadata"].ContainsKey("languages"))
      {
        var languages = m_data["Metadata"]["languages"].asJSON().asArray();
        foreach (var language in languages)
        {
          try
          {
            pluginNameInfo.push_back(new json(json_t.Object)
            {
              ["key"] = (json)language.asObject()["key"].asString(),
              ["nativeName"] = (json)language.asObject()["description"].asString()
            });
          }
          catch (Exception) {}
        }
      }

      return pluginNameInfo;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static explicit operator json(Plugin a_plugin)
    {
      // Starts from the localized entry and overlays current state. Path and key are both set to
      // Name, replacing the manifest's own Path.
      json t = a_plugin.getLocalizedManifest();
      t["Resource"] = a_plugin.getGlobalResource();
      t["UserDataSettings"] = a_plugin.UserDataSettings;
      t["Location"] = (json)a_plugin.Location;
      t["RelPath"] = (json)a_plugin.RelPath;
      t["Path"] = (json)a_plugin.Name;
      t["key"] = (json)a_plugin.Name;

      return t;
    }
  }
}
