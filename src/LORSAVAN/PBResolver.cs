using RenneRa;
using JBusType;
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace LORSAVAN
{
	/// <summary>
	/// PBResolver implements the "pb://" URL scheme which allows standard JBus 
	/// data to be read from FW/5000.
	/// </summary>
	public class PBResolver : UrlResolverScheme
	{
		/// <summary>
		/// PBResolverStream is special object of type MemoryStream which
		/// holds the value of the JBus object associated with the URL.
		/// 
		///  - read() writes the given text into the memory stream.
		///  - get() resolves the value named by the URL path.
		///  - set() stores a value at the URL path and writes it to the host.
		///  - The first Flush() writes the content of the stream to the
		///    JBus object associated with the URL; later flushes do nothing.
		/// </summary>
		public class PBResolverStream : MemoryStream
		{
			/// <summary>
			/// 
			/// </summary>
			/// <param name="a_uri"></param>
			/// <param name="a_sessionId"></param>
			/// <param name="a_pb"></param>
			/// <param name="a_lock"></param>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public PBResolverStream(Uri a_uri, String a_sessionId, JBusType.json a_pb, Object a_lock)
			{
				uri = a_uri;
				alvizo = RenneRa.Handler.GetSessionHandler(a_sessionId);
				isWritable = true;
				pbValue = a_pb;
				m_lock = a_lock;
			}
		
			/// <summary>
			/// Writes the given text as UTF-8 into the stream.
			/// </summary>
			/// <param name="a_data"></param>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void read( String a_data )
			{
				lock( m_lock )
				{
					var Encoding = new UTF8Encoding();
					var buf      = Encoding.GetBytes(a_data);
					this.Write(buf, 0, buf.Length);
				}
			}

			/// <summary>
			/// Resolve each element of the URL path in the cached value and
			/// return the resolved object in json.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public JBusType.json get()
			{
				lock( m_lock )
				{
					// This file path should match that requested for the URI. The walk starts at the
					// host root each time and leaves pbValue, which set() writes back, as it is.
					var node = pbValue;
					foreach (var p in uri.AbsolutePath.Split('/'))
					{
						// Split on '/' yields empty entries for the leading slash and for doubled
						// slashes; these are skipped.
						if (p != "")
						{
							if (node.ContainsKey(p))
							{
								node = node[p];
							}
							else
							{
								// The object was not resolved we need to report this.
								throw new JsonRpcException(-32000, "url not defined", null);
							}
						}
					}

					// The result is the node's serialized text wrapped as json, which Resolve then
					// casts to a string.
					return (JBusType.json) node.stringify(false);
				}
			}
			
			/// <summary>
			/// Conduct a write operation through the "/pb/set.v1" API function.
			/// The write is skipped if the value passed matches what's already
			/// stored.
			/// </summary>
			/// <param name="a_data">
			/// 
			/// </param>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public json set( json a_data )
			{
				lock( m_lock )
				{
					var cur = pbValue;
					var seg = uri.AbsolutePath.Split('/');
					// Drop the last segment, which names the leaf key; only the parent path is
					// walked and created.
					seg     = seg.Take( seg.Count() - 1 ).ToArray();
					foreach (var p in seg)
					{
						if (p != "")
						{
							// Do we already have the "subtree-root" defined?
							if (!cur.ContainsKey(p))
							{
								// Missing intermediate objects are created locally before the
								// write, so a set on a new path builds the tree in the cached host
								// value.
								cur[p] = new JBusType.json(JBusType.json_t.Object);
							}

							cur = cur[p];
						}
					}

					// Update selected value but only if it differs ...
					var key = Path.GetFileName(uri.AbsolutePath);
					string v = (string) a_data;
					// Compares as strings, so a value equal to what is cached returns "ok" without
					// any remote call.
					if (cur.ContainsKey(key) && (string) cur[key] == v)
					{
						return (json) "ok";
					}

					// The cache is updated before the remote call; if JCall throws, the old value is
					// put back, so a retry writes again.
					bool had = cur.ContainsKey(key);
					var old = cur[key];
					cur[key] = (json) v;

					// Now write the whole value of the host
					try
					{
						return alvizo.JCall("/pb/set.v1", new object[] {"db://" + uri.Host + "/",
							                                          pbValue.stringify(false)
						});
					}
					catch
					{
						if (had) cur[key] = old; else cur.Remove(key);
						throw;
					}
				}
			}
			
			
			/// <summary>
			/// 
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public override void Flush()
			{
				if (isWritable)
				{
					// ToArray takes the full buffer regardless of position, so text loaded by
					// read() is written back unless the stream was changed.
					var data = ToArray();
                    string dataString = System.Text.Encoding.UTF8.GetString(data,0,data.Length);
					set((json) dataString);
					// Cleared only after set returns, so if set throws, a later Flush retries the
					// write.
					isWritable = false; // we only write data once
				}
			}

			
			private Uri                      uri;
			private RenneRa.Handler      alvizo;
			private bool                     isWritable;
			private JBusType.json            pbValue;
			private Object                   m_lock;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="a_sessionId"></param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public PBResolver(String a_sessionId)
		{
			m_hostValues = new json(json_t.Null);
			m_sessionId = a_sessionId;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override String[] Scheme()
		{
			return new [] {"pb"};
		}
		
		/// <summary>
		/// 
		/// </summary>
		/// <param name="a"></param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void hostInit( Uri a )
		{
			if (m_hostValues.getType() == json_t.Null)
			{
				m_hostValues = new json(json_t.Object);
			}

			// One lock object is shared by every stream this resolver makes, serialising access to
			// the shared host cache.
			if (m_lock == null)
			{
				m_lock = new Object();
			}

			// Each host is fetched once with "*" and then served from the cache; later changes
			// made elsewhere on the host are not seen.
			if( !m_hostValues.ContainsKey(a.Host) )
			{
				// A failed read throws to the caller and caches nothing, so the next request reads
				// the host again.
				RenneRa.Handler alvizo = RenneRa.Handler.GetSessionHandler(m_sessionId);
				json host = alvizo.JCall("/pb/get.v1", new object[] { "db://" + a.Host + "/",
				                                               "*" } );
				m_hostValues[a.Host] = host;
			}
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="a_uri"></param>
		/// <param name="a_opt"></param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public async override Task<System.IO.Stream> Resolve(Uri a_uri, UrlResolver.ResolveOptions a_opt)
		{
			// Hosts registered with the base scheme take priority over the pb cache.
			if (hasHost(a_uri.Host))
			{
				return await base.Resolve(a_uri, a_opt);
			}

			// Determine if we have a cached value for this url - else read it.
			hostInit( a_uri );

			// The stream gets the cached host node itself, so set() changes the shared cache
			// directly.
			var rts = new PBResolverStream(a_uri, m_sessionId, m_hostValues[a_uri.Host], m_lock);
			// Only open-if-exists or read-only modes load the current value; otherwise the stream
			// starts empty and Flush writes whatever the caller wrote.
			if (a_opt.IsSet( UrlResolver.ResolveOptions.OpenIfExists ) ||
			    a_opt.IsSet( UrlResolver.ResolveOptions.ReadOnly ))
			{
				// Read underlying JBus value.
				var data = (String) rts.get();
				rts.read(data);
			}

			return rts;
		}

		/// <summary>
		/// Since get is a readonly operation there is no need to 
		/// wrap the JBus object. We compute the path based on the uri
		/// and run the get request.
		/// </summary>
		/// <param name="a_uri"></param>
		/// <param name="a_opt"></param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public async override Task<json> ResolveGet(Uri a_uri, json a_opt)
		{
			if (hasHost(a_uri.Host))
			{
				return await m_hosts[a_uri.Host].ResolveGet(a_uri, a_opt);
			}

			hostInit(a_uri);
			var rts = new PBResolverStream(a_uri, m_sessionId, m_hostValues[ a_uri.Host ], m_lock);
			return rts.get();
		}

		/// <summary>
		/// Set the value represented by the URI by using the pb/set.v1
		/// API function. This will not perform the write operation if the value
		/// passed matches the what's currently stored.
		/// </summary>
		/// <param name="a_uri"></param>
		/// <param name="a_data"></param>
		/// <param name="a_opt"></param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public async override Task<json> ResolveSet(Uri a_uri, json a_data, json a_opt)
		{
			if (hasHost(a_uri.Host))
			{
				return await m_hosts[a_uri.Host].ResolveSet(a_uri, a_data, a_opt);
			}

			hostInit(a_uri);

			var rts = new PBResolverStream(a_uri, m_sessionId, m_hostValues[ a_uri.Host ], m_lock);
			return rts.set( a_data );
		}

		private String        m_sessionId;
		private json          m_hostValues;
		private Object        m_lock;
	}
}
