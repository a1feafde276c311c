/*
 * Copies, moves and deletes resources given as URI strings. Some schemes are resolved through the
 * resolver to local paths, and other work goes to a shared static bridge. Each public method
 * returns a stream built from a result string with UrlResolver.FromString, so most failures come
 * back as message text rather than as exceptions. CopyUriAsync picks a folder copy or a file copy
 * from resolver.stat and a trailing-slash check. MoveResourceAsync uses it together with
 * DeleteResourceAsync, and CopyFolderAsync copies a local folder tree recursively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JBusCore;
using LORSAVAN;
using JBusType;
using jObject = JBusType.json;

namespace ResourceTransfer
{
    internal class StorageCopier
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public StorageCopier()
        {
            App.Bootstrap.Bootstrapper.EnsureInitialized();
        }

        /// <summary>
        /// Runs once, before the first use of any static member, so EnsureInitialized has finished
        /// before the bridge is built and before any method can call it.
        /// </summary>
        static StorageCopier()
        {
            App.Bootstrap.Bootstrapper.EnsureInitialized();
            bridge = new JBusCore.JBusBridge("kCMsulLpAM3MPqxSboz.VNvCspzqw");
        }

        /// <summary>
        /// Created only by the static constructor and used by every bridge call in this class, so
        /// all callers share one instance.
        /// </summary>
        private static JBusCore.JBusBridge bridge;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static async System.Threading.Tasks.Task<System.IO.Stream> OpenBridgeStreamAsync(string src, string dest, LORSAVAN.UrlResolver resolver)
        {
            try
            {
                var resultMsg = StorageCopier.bridge.JCall("kCMsulLpAM3MPqxSboz.SvEGYj77HP", new System.Collections.Generic.List<JBusType.JSON> { new JBusType.JSON(src), new JBusType.JSON(dest) });
            }
            catch (Exception e)
            {
                return LORSAVAN.UrlResolver.FromString(e.Message.ToString());
            }

            return LORSAVAN.UrlResolver.FromString("success" + src);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static async System.Threading.Tasks.Task<System.IO.Stream> CopyResourceAsync(string src, string dest, LORSAVAN.UrlResolver resolver)
        {
            // The trailing number differs from the one in the end log below, so the two entries
            // can be told apart.
            FWLogger.Logger.Info("Start: Conversion" + src + "To" + dest, "", StringTable.StringDecoder.rvipBkvhAT(7192), StringTable.StringDecoder.rvipBkvhAT(24130), 68);

            try
            {
                var destUri = new System.Uri(dest);
                // For either of these two schemes, dest becomes the string that
                // resolver.getResource returns, and that string is used as a file-system path
                // below.
                if (destUri.Scheme == StringTable.StringDecoder.rvipBkvhAT(24282) || destUri.Scheme == StringTable.StringDecoder.rvipBkvhAT(24302))
                {
                    dest = (string)resolver.getResource(dest, StringTable.StringDecoder.rvipBkvhAT(3724));
                }

                // Creates the parent directory of dest before the bridge writes to dest.
                await LORSAVAN.FWStorageFolder.CreateFolderFromPathAsync(System.IO.Path.GetDirectoryName(dest));

                // src is parsed as JSON text, so this method takes content rather than a source
                // location.
                var jsonrootJSON = JBusType.json.parse(src);

                StorageCopier.bridge.JCall("kCMsulLpAM3MPqxSboz.R4Y4hmsAab", new System.Collections.Generic.List<JBusType.JSON> { new JBusType.JSON(jsonrootJSON.asJSON()), new JBusType.JSON(dest) });
            }
            catch (Exception e)
            {
                // On any failure the exception message is returned instead, and the end log entry
                // is skipped.
                return LORSAVAN.UrlResolver.FromString(e.Message.ToString());
            }

            FWLogger.Logger.Info("End: Conversion" + src + "To" + dest, "", StringTable.StringDecoder.rvipBkvhAT(7192), StringTable.StringDecoder.rvipBkvhAT(24130), 83);
            // Reports dest after any resolution above, not the caller's original value.
            return LORSAVAN.UrlResolver.FromString("success" + dest);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static async System.Threading.Tasks.Task CopyFolderAsync(LORSAVAN.FWStorageFolder src, LORSAVAN.FWStorageFolder dest, bool option = false)
        {
            var srcFolder = new System.IO.DirectoryInfo(src.Path);
            var destFolder = new System.IO.DirectoryInfo(dest.Path);

            foreach (var file in srcFolder.EnumerateFiles())
            {
                using (var fileStream = file.OpenRead())
                using (var stream = System.IO.File.Create(destFolder.FullName + StringTable.StringDecoder.rvipBkvhAT(1104) + file.Name))
                {
                    await fileStream.CopyToAsync(stream);
                }
            }

            System.IO.DirectoryInfo[] subFolders = srcFolder.GetDirectories();
            foreach (System.IO.DirectoryInfo subFolder in subFolders)
            {
                // Each level opens its source and creates its destination before recursing, so the
                // destination folder exists when the next call copies into it.
                var subSrc = await LORSAVAN.FWStorageFolder.GetFolderFromPathAsync(subFolder.FullName);
                var subDest = await dest.CreateFolderAsync(subFolder.Name, LORSAVAN.FWCreationCollisionOption.OpenIfExists);
                await CopyFolderAsync(subSrc, subDest);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static async System.Threading.Tasks.Task<System.IO.Stream> CopyUriAsync(string srcStr, string destStr, LORSAVAN.UrlResolver resolver)
        {
            bool isSrcFolder = false;
            bool isDirInput = false;

            var src = new System.Uri(srcStr);
            var dest = new System.Uri(destStr);

            // Both ends are resolved the same way, so later checks and the file-to-file copy work
            // on resolved URIs.
            if (src.Scheme == StringTable.StringDecoder.rvipBkvhAT(24302) || src.Scheme == StringTable.StringDecoder.rvipBkvhAT(24282))
            {
                src = new System.Uri((string)resolver.getResource(src.AbsoluteUri, StringTable.StringDecoder.rvipBkvhAT(3724)));
            }

            if (dest.Scheme == StringTable.StringDecoder.rvipBkvhAT(24302) || dest.Scheme == StringTable.StringDecoder.rvipBkvhAT(24282))
            {
                dest = new System.Uri((string)resolver.getResource(dest.AbsoluteUri, StringTable.StringDecoder.rvipBkvhAT(3724)));
            }

            try
            {
                // If stat throws or lacks the folder flag, the source is treated as a file.
                var src_stat = resolver.stat(src.AbsoluteUri);
                if (src_stat.ContainsKey(StringTable.StringDecoder.rvipBkvhAT(24446)) && (bool)src_stat[StringTable.StringDecoder.rvipBkvhAT(24446)] == true)
                {
                    isSrcFolder = true;
                }
            }
            catch (Exception)
            {
                isSrcFolder = false;
            }

            try
            {
                var dest_stat = resolver.stat(dest.AbsoluteUri);
                if (dest_stat.ContainsKey(StringTable.StringDecoder.rvipBkvhAT(24446)) && (bool)dest_stat[StringTable.StringDecoder.rvipBkvhAT(24446)] == true)
                {
                    isDirInput = true;
                }
                else if (dest_stat.ContainsKey(StringTable.StringDecoder.rvipBkvhAT(4904)) && (bool)dest_stat[StringTable.StringDecoder.rvipBkvhAT(4904)] == true)
                {
                    isDirInput = false;
                }
                else
                {
                    var destLastChar = dest.AbsoluteUri[dest.AbsoluteUri.Length - 1];
                    if (destLastChar == '\\' || destLastChar == '/')
                    {
                        isDirInput = true;

                        await LORSAVAN.FWStorageFolder.CreateFolderFromPathAsync(dest.LocalPath);
                    }
                }
            }
            catch (Exception)
            {
                isDirInput = false;
            }

            if (isDirInput)
            {
                // A folder given without a trailing '/' gets one, so names resolve inside it.
                if (!dest.AbsoluteUri.EndsWith("/"))
                    dest = new System.Uri(dest.AbsoluteUri + "/");
                // After dest has been extended to a file name, the copy below is a single-file
                // copy, so isDirInput is cleared.
                if (!isSrcFolder)
                {
                    // A file copied into a folder keeps its own name. src ".../a/b.txt" and dest
                    // ".../out" give ".../out/b.txt".
                    dest = new System.Uri(dest, System.Linq.Enumerable.Last(src.Segments));
                    isDirInput = false;
                }
            }

            // A folder source whose ends both use one particular scheme is copied on disk with
            // CopyFolderAsync. Every other folder source is listed through the bridge and copied
            // one entry at a time.
            if (isSrcFolder)
            {
                if (src.Scheme == StringTable.StringDecoder.rvipBkvhAT(24456) && dest.Scheme == StringTable.StringDecoder.rvipBkvhAT(24456))
                {
                    var srcFolderCommon = await LORSAVAN.FWStorageFolder.GetFolderFromPathAsync(src.LocalPath);
                    var destFolderCommon = await LORSAVAN.FWStorageFolder.GetFolderFromPathAsync(dest.LocalPath);

                    await CopyFolderAsync(srcFolderCommon, destFolderCommon, false);
                }
                else
                {
                    try
                    {
                        // The bridge gets src's absolute URI with a fixed suffix appended. The
                        // reply must be an object whose named field is an array of entry names.
                        var resultMsg = (jObject)StorageCopier.bridge.JCall("kCMsulLpAM3MPqxSboz.mtamvDBElO", new System.Collections.Generic.List<JBusType.JSON> { new JBusType.JSON(src.AbsoluteUri + StringTable.StringDecoder.rvipBkvhAT(24468)) });
                        var arr = resultMsg[StringTable.StringDecoder.rvipBkvhAT(6620)];
                        for (int i = 0; i < arr.Count(); i++)
                        {
                            var tmp = (string)arr[i];
                            // Each name is resolved against src and dest as base URIs. When dest
                            // ends in '/' from the step above, entries land inside it.
                            var f_src = new System.Uri(src, tmp);
                            var f_dest = new System.Uri(dest, tmp);

                            // Reads each entry through the resolver and writes it to the matching
                            // destination with the same mode argument.
                            resolver.setResource(f_dest.AbsoluteUri, resolver.getResource(f_src.AbsoluteUri, StringTable.StringDecoder.rvipBkvhAT(4190)), StringTable.StringDecoder.rvipBkvhAT(4190));
                        }
                    }
                    catch (Exception)
                    {
                        // This prefix is what MoveResourceAsync checks to detect a failed copy.
                        // Any exception while listing or copying ends the loop early.
                        return LORSAVAN.UrlResolver.FromString(StringTable.StringDecoder.rvipBkvhAT(24498) + src + StringTable.StringDecoder.rvipBkvhAT(7902) + dest);
                    }

                    return LORSAVAN.UrlResolver.FromString("Complete to copy from src(string): " + src + ".\t\t" + "dest(string): " + dest);
                }

                // Reached after the on-disk folder copy; exceptions there are not caught.
                return LORSAVAN.UrlResolver.FromString("Complete to copy from src(string): " + src + ".\t\t" + "dest(string): " + dest);
            }
            else
            {
                // A file source is copied with a single getResource and setResource, and the
                // string setResource returns becomes the result.
                return LORSAVAN.UrlResolver.FromString((string)resolver.setResource(dest.AbsoluteUri, resolver.getResource(src.AbsoluteUri, StringTable.StringDecoder.rvipBkvhAT(4190)), StringTable.StringDecoder.rvipBkvhAT(4190)));
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static async System.Threading.Tasks.Task<System.IO.Stream> MoveResourceAsync(string src, string dst, LORSAVAN.UrlResolver resolver)
        {
            var srcUri = new System.Uri(src);
            var dstUri = new System.Uri(dst);
            // Only when both ends use one of these three schemes does the move go through
            // CopyUriAsync and DeleteResourceAsync.
            var temp = new string[] { StringTable.StringDecoder.rvipBkvhAT(21230), StringTable.StringDecoder.rvipBkvhAT(8432), StringTable.StringDecoder.rvipBkvhAT(24456) };

            if (temp.Contains(srcUri.Scheme) && temp.Contains(dstUri.Scheme))
            {
                // The source is deleted only when the copy did not report a failure; a failure
                // message is returned as the move's result.
                string copied = LORSAVAN.UrlResolver.FromStream(await StorageCopier.CopyUriAsync(src, dst, resolver));
                if (copied.StartsWith(StringTable.StringDecoder.rvipBkvhAT(24498)))
                {
                    return LORSAVAN.UrlResolver.FromString(copied);
                }
                await StorageCopier.DeleteResourceAsync(src, "", resolver);
            }
            else
            {
                // Otherwise both ends are resolved to path strings, and their last characters
                // choose the strategy: both folders, both files, or mixed.
                var srcStr = (string)resolver.getResource(srcUri.AbsoluteUri, StringTable.StringDecoder.rvipBkvhAT(3724));
                var destStr = (string)resolver.getResource(dstUri.AbsoluteUri, StringTable.StringDecoder.rvipBkvhAT(3724));

                // An empty resolved string throws here, and the exception is not caught in this
                // method.
                var srcLastChar = srcStr[srcStr.Length - 1];
                var destLastChar = destStr[destStr.Length - 1];

                if ((srcLastChar == '\\' || srcLastChar == '/') && (destLastChar == '\\' || destLastChar == '/'))
                {
                    // Folder-to-folder creates the destination, copies the tree, then deletes the
                    // source through DeleteResourceAsync.
                    var srcFolder = await LORSAVAN.FWStorageFolder.GetFolderFromPathAsync(srcStr);
                    var destFolder = await LORSAVAN.FWStorageFolder.CreateFolderFromPathAsync(destStr);
                    await CopyFolderAsync(srcFolder, destFolder, true);
                    await StorageCopier.DeleteResourceAsync(src, "", resolver);
                }
                else
                {
                    if (!(srcLastChar == '\\' || srcLastChar == '/') && !(destLastChar == '\\' || destLastChar == '/'))
                    {
                        var temp_src = System.IO.Path.GetDirectoryName(srcStr);
                        // File-to-file creates the destination's parent directory before the
                        // rename, then looks the file up through its own folder.
                        var temp_dst = System.IO.Path.GetDirectoryName(destStr);

                        await LORSAVAN.FWStorageFolder.CreateFolderFromPathAsync(temp_dst);

                        var fileName = System.IO.Path.GetFileName(srcStr);

                        var folder = await LORSAVAN.FWStorageFolder.GetFolderFromPathAsync(temp_src);
                        var file = await folder.GetFileAsync(fileName);

                        // The rename target is the resolved destStr; a rooted name moves the file
                        // there.
                        await file.RenameAsync(destStr);
                    }
                    else
                    {
                        try
                        {
                            // Mixed folder and file ends are passed to the bridge with a third
                            // argument, and the reply converted to a string is returned as is.
                            var resultMsg = StorageCopier.bridge.JCall("kCMsulLpAM3MPqxSboz.vGTdVMB3DS", new System.Collections.Generic.List<JBusType.JSON> { new JBusType.JSON(srcUri.AbsoluteUri), new JBusType.JSON(dstUri.AbsoluteUri), new JBusType.JSON(StringTable.StringDecoder.rvipBkvhAT(7214)) });
                            var retVal = (string)(jObject)resultMsg;
                            return LORSAVAN.UrlResolver.FromString(retVal);
                        }
                        catch (Exception err)
                        {
                            return LORSAVAN.UrlResolver.FromString(err.Message.ToString());
                        }
                    }
                }
            }

            // Reached after the copy-and-delete, folder-move and rename paths. Their own results
            // are not included, only this fixed text with src and dst.
            return LORSAVAN.UrlResolver.FromString(StringTable.StringDecoder.rvipBkvhAT(24570) + src + StringTable.StringDecoder.rvipBkvhAT(7902) + dst);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static async System.Threading.Tasks.Task<System.IO.Stream> DeleteResourceAsync(string src, string b_delete_from_root, LORSAVAN.UrlResolver resolver)
        {
            var _src = new System.Uri(src);
            var tmp = new string[] { StringTable.StringDecoder.rvipBkvhAT(24302), StringTable.StringDecoder.rvipBkvhAT(24282) };

            // For these two schemes the resource is deleted on disk after resolving it to a path
            // and running stat on it.
            if (tmp.Contains(_src.Scheme))
            {
                var srcPath = (string)resolver.getResource(src, StringTable.StringDecoder.rvipBkvhAT(3724));
                var resultStat = resolver.stat(srcPath);
                // An explicit false for this flag stops the method with a message, and nothing is
                // deleted.
                if (resultStat.ContainsKey(StringTable.StringDecoder.rvipBkvhAT(4904)) && (bool)resultStat[StringTable.StringDecoder.rvipBkvhAT(4904)] == false)
                {
                    return LORSAVAN.UrlResolver.FromString("Failed Delete(file does not exist)" + src);
                }
                // folder ?
                else
                {
                    // A folder is removed permanently together with everything inside it.
                    if (resultStat.ContainsKey(StringTable.StringDecoder.rvipBkvhAT(24446)) && (bool)resultStat[StringTable.StringDecoder.rvipBkvhAT(24446)] == true)
                    {
                        // is folder ?
                        var resultFolder = await LORSAVAN.FWStorageFolder.GetFolderFromPathAsync(srcPath);
                        await resultFolder.DeleteAsync(LORSAVAN.FWStorageDeleteOption.PermanentDelete);
                        return LORSAVAN.UrlResolver.FromString("Directory Delete Success : " + src);
                    }
                    else
                    {
                        // Anything not flagged as a folder is treated as a file and found through
                        // its parent directory and file name.
                        var folder = await LORSAVAN.FWStorageFolder.GetFolderFromPathAsync(System.IO.Path.GetDirectoryName(srcPath));
                        var file = await folder.GetFileAsync(System.IO.Path.GetFileName(srcPath));
                        await file.DeleteAsync(LORSAVAN.FWStorageDeleteOption.PermanentDelete);
                        return LORSAVAN.UrlResolver.FromString("File Delete Success : " + src);
                    }
                }
            }
            else
            {
                // Schemes the resolver knows are deleted by writing default(jObject) with the same
                // mode argument used for copies.
                if (resolver.HasScheme(_src.Scheme))
                {
                    try
                    {
                        resolver.setResource(src, default(jObject), StringTable.StringDecoder.rvipBkvhAT(4190));
                        return LORSAVAN.UrlResolver.FromString("File Delete Success : " + src);
                    }
                    catch (Exception err)
                    {
                        return LORSAVAN.UrlResolver.FromString(err.Message.ToString());
                    }
                }
                else
                {
                    try
                    {
                        // Other schemes go to the same bridge function as a mixed move, with an
                        // empty destination and a different third argument.
                        var resultMsg = StorageCopier.bridge.JCall("kCMsulLpAM3MPqxSboz.vGTdVMB3DS", new System.Collections.Generic.List<JBusType.JSON> { new JBusType.JSON(_src.AbsoluteUri), new JBusType.JSON(""), new JBusType.JSON(StringTable.StringDecoder.rvipBkvhAT(5990)) });
                        var retVal = (string)(jObject)resultMsg;

                        var resolvedStream = LORSAVAN.UrlResolver.FromString(retVal);
                        return resolvedStream;
                    }
                    catch (Exception err)
                    {
                        return LORSAVAN.UrlResolver.FromString(err.Message.ToString());
                    }
                }
            }
        }
    }
}
