/*
 * Resolves tips URIs into configuration content through a session handler fixed at construction.
 * ResolveGet rewrites the URI into an HTTP address, preferring a host obtained from a
 * tips.cfg.resolver call, and passes that address to the same call to get the content. Resolve
 * wraps that result as a stream. Any error yields an empty-string json, and writes are not
 * supported.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using RenneRa;

namespace LORSAVAN
{
    public class TIPSResolver : UrlResolverScheme
    {
        private Handler _handler;

        public TIPSResolver(string a_jbusSessionId = "") : base()
        {
            _handler = Handler.GetSessionHandler(a_jbusSessionId);
        }

        public override string[] Scheme()
        {
            return new string[]{"tips"};
        }

        public override async Task<Stream> Resolve(Uri a_uri, UrlResolver.ResolveOptions a_opt)
        {
            Stream stream = null;
            JBusType.json configStr = await ResolveGet(a_uri, (JBusType.json)"");

            // A failed lookup leaves the empty-string json, so the stream is then built from empty
            // content.
            string content = (string)configStr;
            stream = UrlResolver.FromString(content, false);

            return stream;
        }


        public override async Task<JBusType.json> ResolveGet(Uri a_uri, JBusType.json a_opt)
        {
            JBusType.json result = (JBusType.json)"";
            try
            {
                string targetUri = a_uri.AbsoluteUri;
                try
                {
                    // This first call asks only for the host. If it throws, the catch below leaves
                    // the URI for the plain scheme swap.
                    string host = (string)_handler.JCall("tips.cfg.resolver", new object[] { "Module", "all_cfg" });
                    if (host.IndexOf("http") == -1)
                    {
                        host = "http://" + host + "/";
                    }
                    targetUri = targetUri.Replace("///", "//").Replace(a_uri.Scheme + "://", host);
                }
                catch (Exception)
                {
                }
                targetUri = targetUri.Replace("tips://", "http://");

                result = await _handler.JCallAsync("tips.cfg.resolver", new object[] { targetUri, "all_cfg" });
            }
            catch
            {

            }

            return result;
        }

        public override Task<JBusType.json> ResolveSet(Uri a_uri, JBusType.json a_data, JBusType.json a_opt)
        {
            // read only resolver
            return Task.FromResult((JBusType.json)"");
        }
    }

}
