/*
 * Serves as the base for socket-backed streams that take their endpoint from a URL and talk to a
 * session's message bus. The constructor parses host, protocol and port and leaves the stream
 * closed. OpenStream marks it open and creates an auto-reset wait handle, and CloseStream marks it
 * closed. The range helpers clamp requests to the buffer, and subclasses supply reading and
 * writing.
 */
using RenneRa;
using System;
using System.IO;
using System.Threading;
using System.Runtime.CompilerServices;
using JBusType;

namespace LORSAVAN
{
	public abstract class FWNetworkStream : MemoryStream
	{
		protected EventWaitHandle ewh;
		protected string protocol;
		protected string port;
		protected string host;
		protected Handler JBUS;

		private bool closed;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public FWNetworkStream(Uri a_uri, UrlResolver.ResolveOptions a_opt, string a_sessionId)
		{
			host = a_uri.Host.ToLower();
			// Removing every s turns tcps into tcp and unixs into unix, so the secure and plain
			// forms share one protocol name.
			protocol = a_uri.Scheme.ToLower().Replace("s","");
			port = a_uri.Port.ToString();

			Closed = true;
			JBUS = Handler.GetSessionHandler(a_sessionId);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void OpenStream()
		{
			Closed = false;

			ewh = new EventWaitHandle(false, EventResetMode.AutoReset);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual void CloseStream()
		{
			Closed = true;

		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected int checkPosition(int position)
		{
			// -1 means the start, and a position past the end is clamped, e.g. 30 with Length 20
			// gives 20.
			int l_position = ( position == -1 ? 0 : position );
			if (l_position > this.Length)
			{
				l_position = (int)this.Length;
			}
			return l_position;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected int checkLength(int length, int position)
		{
			// -1 means up to the end, e.g. length 20 at position 5 gives 15; a larger length is
			// capped at what remains after position.
			int l_length = ( (length == -1) ? (int)this.Length - position : length );
			if (l_length > this.Length - position )
			{
				l_length = (int)this.Length - position;
			}
			return l_length;
		}

		protected bool Closed
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return closed;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				closed = value;
			}
		}

		public abstract json ReadStream(int a_position, int a_length);
		public abstract void WriteStream(json a_data, int a_position);
	}
}
