/*
 * Serves requests for the application host by appending the request path to the install folder's
 * file URI and returning the contents as a stream. For file-scheme requests, the stream comes from
 * UrlResolver.FromString. For http-scheme requests, it is read through a WebRequest into a memory
 * stream. Any other scheme yields an empty stream.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;


namespace LORSAVAN
{
    /// <summary>
    /// アプリケーションリソースリゾルバ
    /// 
    /// アプリケーションフォルダ配下のリソースを解決するリゾルバです。
    /// <para>
    /// プラグインパッケージ以外の、アプリケーションフォルダ配下に配置された
    /// アプリケーションリソースファイル、アプリケーション個別リソースファイル、
    /// アプリケーション個別スクリプトファイル、アプリケーション個別スタイルファイルを
    /// 解決します。
    /// </para>
    /// </summary>
    public class AppResolver : UrlResolverHost
    {
        /// <summary>
        /// Folder whose absolute URI prefixes every resolved path; set once by the constructor.
        /// </summary>
        string m_installDir;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="a_installDir">FW5SDKのインストールフォルダ</param>
        public AppResolver(string a_installDir)
        {
            m_installDir = a_installDir;
        }

        public override string[] Host()
        {
            return new string[] { PluginKeys.kTM_APP_HOST };
        }

        ///**
        // * @see UrlResolver.Resolve
        // */
        public async override Task<Stream> Resolve(Uri a_uri, UrlResolver.ResolveOptions a_opt)
        {
            // Default result, left empty for schemes other than file or http and when the http
            // read fails.
            Stream stream = new MemoryStream();

            UriBuilder b = new UriBuilder(a_uri);

            // ファイルソースはローカルからのみ取得
            string url = new Uri(m_installDir).AbsoluteUri + b.Path;
            if (a_uri.Scheme == Uri.UriSchemeFile)
            {
                stream = UrlResolver.FromString(url, false);
            }
            else if (a_uri.Scheme == Uri.UriSchemeHttp)
            {
                // Any failure in the request or the copy is swallowed, so the caller gets whatever
                // was copied, possibly nothing, instead of an exception.
                try
                {
                    var request = WebRequest.Create(url);

                    using (var response = await request.GetResponseAsync())
                    using (var sourceStream = response.GetResponseStream())
                    {
                        await sourceStream.CopyToAsync(stream);
                    }
                }
                catch {}
            }

            // The stream is returned at its start, so the caller reads what was copied.
            stream.Seek(0, SeekOrigin.Begin);
            return stream;
        }

    }
}
