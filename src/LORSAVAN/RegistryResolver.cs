/*
 * Exposes each Windows registry value as an in-memory stream addressed by a "registry" URI.
 * Resolve hands back a RegistryStream, whose constructor splits the URI into key path and value
 * name, takes the value kind from an optional "type" query parameter and preloads the current
 * value. Callers read or overwrite the buffer, then call Flush to convert the bytes back to that
 * kind and store them with Registry.SetValue.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using Microsoft.Win32;
using System.Threading.Tasks;
using RenneRa;

namespace LORSAVAN
{
  public class RegistryResolver : UrlResolverScheme
  {
    public RegistryResolver() {}

    public override string[] Scheme()
    {
      return new string[] { "registry" };
    }

    public override async Task<Stream> Resolve(Uri a_uri, UrlResolver.ResolveOptions a_opt)
    {
      return  new RegistryStream(a_uri, a_opt);
    }

    // ============================================================================
    public class RegistryStream : MemoryStream
    {
      // ------------------------------------------------------------------------
      public RegistryStream(Uri a_uri, UrlResolver.ResolveOptions a_opt)
      {
        m_type = RegistryValueKind.String;
        m_dirty = true;

        m_path = Uri.UnescapeDataString(Path.GetDirectoryName(a_uri.Host.ToUpper() + a_uri.AbsolutePath)).Replace("/", "\\");
        // The last path segment, "Name" in that example, is the value name.
        m_key = Uri.UnescapeDataString(Path.GetFileName(a_uri.AbsolutePath));
        NameValueCollection parsedQuery = HttpUtility.ParseQueryString(a_uri.Query);
        // Without a "type" parameter, or with an unrecognised one, the kind stays String.
        if (parsedQuery.AllKeys.Contains("type"))
        {
          switch(parsedQuery["type"].ToLower())
          {
            case "binary":        m_type = RegistryValueKind.Binary;       break;
            case "dword":         m_type = RegistryValueKind.DWord;        break;
            case "expandstring":  m_type = RegistryValueKind.ExpandString; break;
            case "multistring":   m_type = RegistryValueKind.MultiString;  break;
            case "none":          m_type = RegistryValueKind.None;         break;
            case "qword":         m_type = RegistryValueKind.QWord;        break;
            case "string":        m_type = RegistryValueKind.String;       break;
            default:              m_type = RegistryValueKind.String;       break;
          }
        }

        try
        {
          // Null comes back when the key or value is absent, and any read error is swallowed;
          // either way the stream starts empty.
          object value = Registry.GetValue(m_path, m_key, null);
          if (value != null) 
          {
            UTF8Encoding enc = new UTF8Encoding();
            // A binary value is its bytes and a multi-string value its lines; others are text.
            byte[] buff = value is byte[] ? (byte[])value
              : enc.GetBytes(value is string[] ? string.Join("\n", (string[])value) : value.ToString());
            Write(buff, 0, buff.Length);
            // Rewinds so reads begin at the first byte of the loaded value.
            Position = 0;
          }
        }
        catch{}
      }

      public override void Flush()
      {
        // The constructor sets m_dirty and nothing shown clears it, so every Flush writes.
        if (!m_dirty) return;
        // A value that cannot be written, or number text that does not parse, throws to the
        // caller.
        byte[] buff = ToArray();
        var enc = new UTF8Encoding();
        // The whole buffer is decoded regardless of Position, so text "42" under dword becomes the
        // integer 42.
        string s = enc.GetString(buff, 0, buff.Length);
        object value = null;
        switch(m_type)
        {
          case RegistryValueKind.Binary:
          case RegistryValueKind.MultiString:
            throw new JsonRpcException(-32000, "Unable to write value of type " + m_type + ".", null);
          case RegistryValueKind.DWord:
            value = Int32.Parse(s);
            break;
          case RegistryValueKind.QWord:
            value = Int64.Parse(s);
            break;
          case RegistryValueKind.ExpandString:
          case RegistryValueKind.String:
            value = s;
            break;
          case RegistryValueKind.None:
          case RegistryValueKind.Unknown:
            break;
        }
        Registry.SetValue(m_path, m_key, value, m_type);
      }

      bool m_dirty;
      string m_path, m_key;
      RegistryValueKind m_type;
    }
  }
}
