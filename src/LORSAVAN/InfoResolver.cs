using RenneRa;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Linq;

namespace LORSAVAN
{
	/// <summary>
	/// This class implements the info scheme whose last path segment 
	/// indicates the type or semantical use of the url. Currently this
	/// handler supports the following sub-schemes
	/// 
	///   version  info:///version    returns FW/5000 daemon version
	///   ie       info:///ie         returns FW/5000 version as iexplore version string
	///   device   info:///device     returns device information
	///   elev     info:///elev       returns F5Delevator as string
	/// </summary>
	public class InfoResolver : UrlResolverScheme
	{
		/// <summary>
		/// 
		/// </summary>
		/// <param name="a_sessionId"></param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public InfoResolver(String a_sessionId)
		{
			m_SessionId = a_sessionId;
		}
			
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override String[] Scheme()
		{
			return new [] {"info"};
		}
		
		/// <summary>
		///  Get the object represented by info uri
		/// </summary>
		/// <param name="a_uri"></param>
		/// <param name="a_opt"></param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override async Task<System.IO.Stream> Resolve( Uri a_uri, UrlResolver.ResolveOptions a_opt )
		{
			String s = "";
			try
			{
				var alvizo = RenneRa.Handler.GetSessionHandler( m_SessionId );
				switch ( a_uri.Segments.Last() )
				{
					case "version":
					{
						s = (String) alvizo.JCall("/pb/get.v1", new object[] { "string", "product" } );
						break;
					}

					case "ie":
					{
						s = (String) alvizo.JCall("/info/ie.v1");
						break;
					}

					// Provide device information to FW/UI.
					case "device":
					{
						s = (String) alvizo.JCall("/info/device.v1");
						break;
					}

					case "elev":
					{
						s = "F5Delevator";
						break;
					}
					
					// Unknown segments fall through and produce an empty stream.
					default:
					{
						break;
					}
				}
			}
			catch (Exception)	
			{
				// Report empty string on failure.
				s = "";				 
			}
				
			MemoryStream rts = new System.IO.MemoryStream();
			// StreamWriter defaults to UTF-8 with no byte-order mark; the writer is not disposed,
			// because disposing it would close rts.
			StreamWriter writer = new System.IO.StreamWriter(rts);
			writer.Write( s );
			writer.Flush();

			// Rewind so callers read from the start of the written text.
			rts.Position = 0;
			return rts;
		}

		private String m_SessionId;
	}
}
