using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace LORSAVAN
{
	/// <summary>
	/// This class derives from the MemoryStream object and permits 
	/// executing an HTTP POST request by simply writing to the stream 
	/// and then calling FlushAsync. The difficulty
	/// with the asynch API would be the large number of overloaded functions
	/// which the stream would need to implement to handle all uses of the 
	/// Stream object.
	/// </summary>
	public class PostMemoryStream : MemoryStream
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public PostMemoryStream(Uri uri)
		{
			// The URI is kept and only used when FlushAsync runs; the plain Flush override is not
			// involved.
			this.postUri = uri;
		}

		/// <summary>
		/// Posts the content of the stream to the URI and copies the
		/// response into the stream. Errors are ignored.
		/// </summary>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override async Task FlushAsync(CancellationToken cancellationToken)
		{
			// Any failure in building, sending or reading is swallowed, so the stream may hold the
			// request, a partial reply or the full reply afterwards.
			try
			{
				// Rewind so the whole written body is sent, not just what follows the current
				// write position.
				this.Seek(0, SeekOrigin.Begin);
				UriBuilder uriBuilder = new UriBuilder(this.postUri);
				var request = WebRequest.CreateHttp(uriBuilder.Uri);
				request.Method = "POST";
				byte[] buffer = UrlResolver.GetBytes(this);
				using (var reqStream = await request.GetRequestStreamAsync())
				{
					// Write the stream content to the request.
					await reqStream.WriteAsync(buffer, 0, buffer.Length);
					await reqStream.FlushAsync();
				}

				// Get response to the request.
				using (var responseStream = await request.GetResponseAsync())
				{
					using (var outputStream = responseStream.GetResponseStream())
					{
						// Copy response into our object, from the beginning; the request body is
						// dropped first, so no old bytes stay past the end of a shorter reply.
						this.Seek(0, SeekOrigin.Begin);
						this.SetLength(0);
						outputStream.CopyTo(this);
					}
				}
			}
			catch (Exception)
			{
			}
		}

		private Uri postUri;
	}
}
