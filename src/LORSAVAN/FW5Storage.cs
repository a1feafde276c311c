/*
 * Async contracts for file and folder access: a folder creates or looks up files and subfolders
 * and hands back the concrete FWStorageFile and FWStorageFolder types, while a file exposes its
 * path and name, opens streams, and can be moved, renamed or deleted. Most file operations report
 * their outcome as a Task<Boolean> rather than returning an object.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace LORSAVAN
{
    public interface IFWStorageFile
    {
        String Path { get; }
        String Name { get; }

        /* ---------------------- Method ---------------------- */

        Task<Boolean> GetFileFromPathAsync(String a_path);

        Task<Stream> OpenStreamForReadAsync();

        Task<Stream> OpenStreamForWriteAsync();

        /// <summary>
        /// a_option chooses what happens when a_desiredNewName already exists in the destination
        /// folder.
        /// </summary>
        Task<Boolean> MoveAsync(FWStorageFolder a_destinationFolder, String a_desiredNewName, FWCreationCollisionOption a_option);

        Task<Boolean> RenameAsync(string desiredName);

        Task<Boolean> DeleteAsync(FWStorageDeleteOption option);
    }

    public interface IFWStorageFolder
    {
        /// <summary>
        /// Unlike the other members this returns void, so callers cannot await it to learn when the
        /// path has been resolved.
        /// </summary>
        void GetFolderFromPathAsync(String a_path);

        Task<FWStorageFolder> CreateFolderAsync(String a_folderName, FWCreationCollisionOption a_option);

        Task<FWStorageFolder> GetFolderAsync(String name);

        Task<FWStorageFile> CreateFileAsync(String a_fileName, FWCreationCollisionOption a_option);

        String Path { get; }

        Task<FWStorageFile> GetFileAsync(String a_name);

        Task DeleteAsync(FWStorageDeleteOption a_option);
    }
}
