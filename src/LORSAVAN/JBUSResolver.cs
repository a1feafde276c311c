/*
 * Maps jbus URIs onto calls through the session's Handler. The host and first path segment name
 * the target, and ribbon-prefixed query pairs become the call arguments. Every entry point runs
 * the same lookup, so reads, gets and sets each make one JCall and ignore their options and data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

using RenneRa;

using JBusType;

namespace LORSAVAN
{
    public class JBUSResolver : UrlResolverScheme
    {
        /// <summary>
        /// Passed to Handler.GetSessionHandler on each resolve, so the handler is looked up per
        /// call rather than held.
        /// </summary>
        private string _sessionId;

        public JBUSResolver(string a_sessionId) : base()
        {
            _sessionId = a_sessionId;
        }

        public override string[] Scheme()
        {
            return new string[]{"jbus"};
        }

        private json _RESOLVE(Uri a_uri)
        {
            Handler h = Handler.GetSessionHandler(_sessionId);

            string host = a_uri.Host.ToUpper();
            string path= a_uri.AbsolutePath;
            List<string> pathParts = path.Split('/').ToList();
            // AbsolutePath begins with '/', so the first element of the split is empty and is
            // dropped. A bare "/" path leaves a single empty segment.
            pathParts.RemoveAt(0);
            string request = a_uri.Query;
            // For the query ?ribbon.a=1&ribbon.b=x-2 this yields "ribbon.a=1&" and "ribbon.b=x-2",
            // each passed with any trailing ampersand kept.
            object[] look = Regex.Matches(request, @"ribbon.\w+=[\w\-\.]+[&]?").Cast<Match>().Select(a1 => a1.Value).Where(a1 => a1.IndexOf('=') != -1).ToArray();
            string moduleClass = host +"."+pathParts[0];
            json response = h.JCall(moduleClass, look);

            return response;
        }



        public override async Task<Stream> Resolve(Uri a_uri, UrlResolver.ResolveOptions a_opt)
        {
            json response = _RESOLVE(a_uri);
            // The result is written as JSON text and the stream is rewound, so readers start at
            // its beginning.
            MemoryStream outStream = new MemoryStream();
            StreamWriter writer = new StreamWriter(outStream);
            writer.Write(response.stringify(false));
            writer.Flush();
            outStream.Position = 0;

            return outStream;
        }


        public override async Task<json> ResolveGet(Uri a_uri, json a_opt)
        {
            json response = _RESOLVE(a_uri);
            return response;
        }


        public override async Task<json> ResolveSet(Uri a_uri, json a_data, json a_opt)
        {
            json response = _RESOLVE(a_uri);
            return response;
        }

    }
}
