/*
 * Resolves "file" and "upki" URIs against a local folder. That folder is the running executable's
 * directory for paths rooted only by a backslash, and the path's own root otherwise. "upki" URIs
 * are turned into an unescaped backslash path for UrlResolver.FromString, while "file" URIs are
 * loaded and opened as a stream.
 */
using System;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
namespace LORSAVAN
{
    public class FileResolver : UrlResolverScheme
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FileResolver() :base()
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string[] Scheme()
        {
            return new[] { "file", "upki" };
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override async  Task<Stream> Resolve(Uri a_uri, UrlResolver.ResolveOptions a_opt)
        {
            FWStorageFolder localFolder = null;
            string localPath = a_uri.LocalPath.Replace("/", "\\");
            // A path such as "\data\a.txt" has the root "\" and counts as rooted, but "C:\a.txt"
            // has the root "C:\" and does not.
            bool isrooted = System.IO.Path.GetPathRoot(localPath) == "\\";
            if (isrooted)
            {
                string curExe = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                localFolder = await FWStorageFolder.GetFolderFromPathAsync(curExe);
            }
            else
            {
                localFolder = await FWStorageFolder.GetFolderFromPathAsync(System.IO.Path.GetPathRoot(a_uri.AbsolutePath));
            }
            if(a_uri.Scheme == "upki")
            {
                if (isrooted)
                    return UrlResolver.FromString(Uri.UnescapeDataString(localFolder.Path + "\\" + localPath), false);
                return UrlResolver.FromString(Uri.UnescapeDataString(a_uri.AbsolutePath.Replace("/", "\\")), false);
            }
            FWStorageFile file = await load(localFolder, a_uri, a_opt);
            // The stream is opened for writing only when ReadWrite is set, and for reading
            // otherwise.
            if (a_opt.IsSet(UrlResolver.ResolveOptions.ReadWrite))
                return await file.OpenStreamForWriteAsync();
            return await file.OpenStreamForReadAsync();
        }
    }
}
