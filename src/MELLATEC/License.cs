/*
 * Exposes JSON-RPC methods that each pass a license handle to a JBusBridge bound to a native
 * session and cast the bridge's JSON reply to the method's return type. init gets a new handle
 * from the bridge and records the caller's name for it in m_alive. closeFrame later uses that name
 * as the key when it writes trial details into a message read through the session Handler. load
 * and createNewTrial both end by calling closeFrame, whose exceptions are all caught and
 * discarded, so that step never makes either call fail.
 */
using System;
using System.Management;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using RenneRa;
using JBusCore;
using JBusType;
using System.Windows;
using System.Runtime.CompilerServices;
using JsonValue = JBusType.json;

namespace MELLATEC
{
public class License : JsonRpcService
{
  private Handler m_handler;
  /// <summary>
  /// Maps each handle returned by init to the name passed with it; closeFrame reads the name back
  /// to choose where the trial details go.
  /// </summary>
  private JsonValue m_alive = new JsonValue(json_t.Array);
  private JBusBridge m_jbBridge;
  private string m_nativeSessionID;

  [MethodImpl ( MethodImplOptions.NoInlining )]
  public License ( string a_jsonrpcSessionId, string a_ns, string nativeSessionID ) : base ( a_jsonrpcSessionId, a_ns, true, false )
  {
    m_nativeSessionID = nativeSessionID;
    // Handler for the same JSON-RPC session; closeFrame reads the message from it and writes it
    // back.
    m_handler = Handler.GetSessionHandler ( a_jsonrpcSessionId );
    m_jbBridge = new JBusBridge ( m_nativeSessionID );

    // A single setup call on the bridge, whose dictionary argument carries the native session ID;
    // it runs before any RPC method can reach this instance.
    m_jbBridge.JCall ( StringTable.StringTable.Get ( 310 ), new object[] { StringTable.StringTable.Get ( 1778 ), new Dictionary <string, string> ( ) { { StringTable.StringTable.Get ( 382 ), StringTable.StringTable.Get ( 1804 ) }, { StringTable.StringTable.Get ( 396 ), m_nativeSessionID } } } );
  }

  /// <summary>
  /// Builds a trial-license object from three bridge queries on handle e, stores it in the
  /// handler's message under the name recorded for e, and writes the serialized message back.
  /// </summary>
  [MethodImpl ( MethodImplOptions.NoInlining )]
  void closeFrame ( string e )
  {
    // Because the write-back is the last step, a failure in any earlier step leaves the stored
    // message untouched.
    try
    {
      JsonValue msg = m_handler.JCall ( StringTable.StringTable.Get ( 0 ), new object[] { StringTable.StringTable.Get ( 1828 ), StringTable.StringTable.Get ( 1910 ) } );

      // Same bridge query as getExpiryDate; ParseExact with a null provider uses the current
      // culture and throws on any format mismatch, which the empty catch absorbs.
      DateTime exp = DateTime.ParseExact ( m_jbBridge.JCall ( StringTable.StringTable.Get ( 1958 ), new List<JSON> ( ) { new JSON ( (object)e ) } ).asString ( ), StringTable.StringTable.Get ( 2010 ), null );
      JsonValue trialLicense = new JsonValue ( json_t.Object );
      trialLicense [ StringTable.StringTable.Get ( 2034 ) ] = (JsonValue)exp.ToString ( StringTable.StringTable.Get ( 2064 ) );
      // Same bridge query as isTrial; the next line repeats the query behind getLicenseType.
      trialLicense [ StringTable.StringTable.Get ( 2088 ) ] = (JsonValue)m_jbBridge.JCall ( StringTable.StringTable.Get ( 2106 ), new List<JSON> ( ) { new JSON ( (object)e ) } );
      trialLicense [ StringTable.StringTable.Get ( 2146 ) ] = (JsonValue)m_jbBridge.JCall ( StringTable.StringTable.Get ( 2178 ), new List<JSON> ( ) { new JSON ( (object)e ) } );

      // Replaces any entry already stored under this name, so the latest handle for a name wins.
      msg [ (string)m_alive [ e ] ] = trialLicense;

      m_handler.JCall ( StringTable.StringTable.Get ( 768 ), new object[] { StringTable.StringTable.Get ( 1828 ), msg.stringify ( false ), StringTable.StringTable.Get ( 2232 ) } );
    }
    catch
    {
    }
  }

  [JsonRpcMethod( "", "")]
  [MethodImpl ( MethodImplOptions.NoInlining )]
  public string init ( string a_impl, string a_name, string a_prefix, string a_path, string a_pwd )
  {
    // The five arguments go to the bridge in this order, and its reply is used as the new handle.
    string license = (string)(JsonValue)m_jbBridge.JCall ( StringTable.StringTable.Get ( 2252 ), new List<JSON> ( ) { new JSON ( (object)a_impl ), new JSON ( (object)a_name ), new JSON ( (object)a_prefix ), new JSON ( (object)a_path ), new JSON ( (object)a_pwd ) } );

    // Calling init again with the same resulting handle overwrites the recorded name.
    m_alive [ license ] = (JsonValue)a_name;
    return license;
  }

  [JsonRpcMethod( "", "")]
  [MethodImpl ( MethodImplOptions.NoInlining )]
  public string load ( string handle )
  {
    string loaded = (string)(JsonValue)m_jbBridge.JCall ( StringTable.StringTable.Get ( 2286 ), new List<JSON> ( ) { new JSON ( (object)handle ) } );

    // Only one specific reply from the bridge triggers closeFrame; the reply is returned to the
    // caller either way.
    if ( loaded == StringTable.StringTable.Get ( 2320 ) )
    {
      closeFrame ( handle );
    }

    return loaded;
  }

  [JsonRpcMethod( "", "")]
  [MethodImpl ( MethodImplOptions.NoInlining )]
  public bool isTrial ( string handle )
  {
    return (bool)(JsonValue)m_jbBridge.JCall ( StringTable.StringTable.Get ( 2106 ), new List<JSON> ( ) { new JSON ( (object)handle ) } );
  }

  [JsonRpcMethod( "", "")]
  [MethodImpl ( MethodImplOptions.NoInlining )]
  public bool isUnitLocked ( string handle )
  {
    return (bool)(JsonValue)m_jbBridge.JCall ( StringTable.StringTable.Get ( 2334 ), new List<JSON> ( ) { new JSON ( (object)handle ) } );
  }

  [JsonRpcMethod( "", "")]
  [MethodImpl ( MethodImplOptions.NoInlining )]
  public bool isActivated ( string handle )
  {
    return (bool)(JsonValue)m_jbBridge.JCall ( StringTable.StringTable.Get ( 2384 ), new List<JSON> ( ) { new JSON ( (object)handle ) } );
  }

  [JsonRpcMethod( "", "")]
  [MethodImpl ( MethodImplOptions.NoInlining )]
  public bool isValid ( string handle )
  {
    return (bool)(JsonValue)m_jbBridge.JCall ( StringTable.StringTable.Get ( 2432 ), new List<JSON> ( ) { new JSON ( (object)handle ) } );
  }

  [JsonRpcMethod( "", "")]
  [MethodImpl ( MethodImplOptions.NoInlining )]
  public bool isExpired ( string handle )
  {
    return (bool)(JsonValue)m_jbBridge.JCall ( StringTable.StringTable.Get ( 2472 ), new List<JSON> ( ) { new JSON ( (object)handle ) } );
  }

  [JsonRpcMethod( "", "")]
  [MethodImpl ( MethodImplOptions.NoInlining )]
  public int getDaysRemaining ( string handle )
  {
    return (int)(JsonValue)m_jbBridge.JCall ( StringTable.StringTable.Get ( 2516 ), new List<JSON> ( ) { new JSON ( (object)handle ) } );
  }

  [JsonRpcMethod( "", "")]
  [MethodImpl ( MethodImplOptions.NoInlining )]
  public string getExpiryDate ( string handle )
  {
    // Returns the raw string unchanged, whereas closeFrame parses it and formats it again.
    return (string)(JsonValue)m_jbBridge.JCall ( StringTable.StringTable.Get ( 1958 ), new List<JSON> ( ) { new JSON ( (object)handle ) } );
  }

  [JsonRpcMethod( "", "")]
  [MethodImpl ( MethodImplOptions.NoInlining )]
  public string getActivationDate ( string handle )
  {
    return (string)(JsonValue)m_jbBridge.JCall ( StringTable.StringTable.Get ( 2574 ), new List<JSON> ( ) { new JSON ( (object)handle ) } );
  }

  [JsonRpcMethod( "", "")]
  [MethodImpl ( MethodImplOptions.NoInlining )]
  public int getUnitsRemaining ( string handle )
  {
    return (int)(JsonValue)m_jbBridge.JCall ( StringTable.StringTable.Get ( 2634 ), new List<JSON> ( ) { new JSON ( (object)handle ) } );
  }

  [JsonRpcMethod( "", "")]
  [MethodImpl ( MethodImplOptions.NoInlining )]
  public string getLicenseType ( string handle )
  {
    return (string)(JsonValue)m_jbBridge.JCall ( StringTable.StringTable.Get ( 2178 ), new List<JSON> ( ) { new JSON ( (object)handle ) } );
  }

  [JsonRpcMethod( "", "")]
  [MethodImpl ( MethodImplOptions.NoInlining )]
  public string createNewTrial ( string handle )
  {
    // Creating the trial comes first so that closeFrame's queries read the new trial's type, flag
    // and expiry.
    JsonValue newTrial = (JsonValue)m_jbBridge.JCall ( StringTable.StringTable.Get ( 2694 ), new List<JSON> ( ) { new JSON ( (object)handle ) } );

    closeFrame ( handle );
    return (string)newTrial;
  }
}
}
