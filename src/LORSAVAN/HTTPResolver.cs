/*
 * Serves http and https URIs. Reads download the whole response body into memory with a GET.
 * Read-write opens return a PostMemoryStream for the URI without contacting the server. Stat
 * reuses the read path, treating any failure as a missing resource and reporting the downloaded
 * byte count as its size.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using JBusType;

namespace LORSAVAN
{
    public class HTTPResolver : UrlResolverScheme
    {

        public override string[] Scheme()
        {
            return new string[]{"http","https"};
        }

        public override async Task<Stream> Resolve(Uri a_uri, UrlResolver.ResolveOptions a_opt)
        {
            // Write access returns here, so no GET is sent and nothing is downloaded.
            if(a_opt.IsSet(UrlResolver.ResolveOptions.ReadWrite))
            {
                return new PostMemoryStream(a_uri);
            }

            long bytesRead = 0;
            MemoryStream buffer = new MemoryStream();

            HttpWebRequest request = HttpWebRequest.CreateHttp(a_uri);
            request.Method = "GET";
            using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync())
            using(Stream responseStream = response.GetResponseStream())
            {
                // ContentLength is -1 when the server sends no length, and the check after the
                // loop is then skipped.
                long length = response.ContentLength;

                byte[] chunk = new byte[1024];
                int numBytes = 0;
                do
                {
                    // Each pass copies at most 1024 bytes, and Read returns 0 only at end of
                    // stream, so the loop ends after one last empty write.
                    numBytes = responseStream.Read(chunk, 0, chunk.Length);
                    buffer.Write(chunk, 0, numBytes);
                    bytesRead += numBytes;
                } while (numBytes > 0);

                if (length >= 0 && length != bytesRead) throw new Exception($"Read bytes failed expected {bytesRead} and got {length}");
            }

            // Rewind so the caller reads the body from its first byte.
            buffer.Position = 0;
            return buffer;
        }


        public override JBusType.json Stat(Uri a_uri)
        {
            // Starts as failed and absent, so these values stand whenever the download throws.
            JBusType.json self = new json(json_t.Object);
            self["failed"] = true;
            self["exists"] = false;

            try
            {
                Task<Stream> t = Resolve(a_uri, UrlResolver.ResolveOptions.ReadOnly | UrlResolver.ResolveOptions.OpenIfExists);
                // Blocks until the download finishes; any exception leaves it failed and not
                // existing.
                t.Wait();

                // Size is the byte count of the whole downloaded body.
                self["size"] = (json)t.Result.Length;
                self["failed"] = false;
                self["exists"] = true;
            }
            catch (Exception) { }

            return self;
        }
    }
}
