using System;
using System.IO;
using System.Threading.Tasks;

namespace LORSAVAN
{
    public class FWStorageFile
    {
        private IFWStorageFile IFWStorageFileImpl;
        /// <summary>
        /// Gets the file's path.
        /// </summary>
        public string Path
        {
            get{
                return this.IFWStorageFileImpl.Path;
            }
        }
        /// <summary>
        /// Gets the file's name.
        /// </summary>
        public string Name
        {
            get
            {
                // Only the last path segment is returned. A path ending in a separator gives an
                // empty name.
                return System.IO.Path.GetFileName(this.IFWStorageFileImpl.Path);
            }
        }

        /// <summary>
        /// FWStorageFile
        /// </summary>
        /// <param name="a_path">file path</param>
        public FWStorageFile(string a_path)
        {
            // The path is handed to the implementation here, but the returned task is not awaited,
            // so the object can be used before that call finishes.
            this.IFWStorageFileImpl = new FWStorageFileNet45();
            this.IFWStorageFileImpl.GetFileFromPathAsync(a_path);
        }
        /// <summary>
        /// No await happens inside, so this completes synchronously. It exists for callers written
        /// against an asynchronous factory.
        /// </summary>
        public static async Task<FWStorageFile> GetFileFromPathAsync(string a_path)
        {
            return new FWStorageFile(a_path);
        }
        /// <summary>
        /// Any string converts silently into a file object, so a path can be passed wherever an
        /// FWStorageFile is expected.
        /// </summary>
        public static implicit operator FWStorageFile(string a_path)
        {
            return new FWStorageFile(a_path);
        }
        /// <summary>
        /// Asynchronously opens the file for reading as a random access stream.
        /// </summary>
        public async Task<System.IO.Stream> OpenStreamForReadAsync()
        {
            return await this.IFWStorageFileImpl.OpenStreamForReadAsync();
        }
        /// <summary>
        /// Asynchronously opens the file for writing as a stream.
        /// </summary>
        public async Task<Stream> OpenStreamForWriteAsync()
        {
            return await this.IFWStorageFileImpl.OpenStreamForWriteAsync();
        }
        /// <summary>
        /// a_destinationFolder     Destination folder to move the file to
        /// a_desiredNewName    [Optional] New name for the file, in case of a name clash in the destination folder.
        ///                     Pass empty string or null to keep current file name, and FWCreationCollisionOption to specify rename or overwrite options.
        /// a_option     [Optional] Specifies what to do if file name clash occurs.
        /// </summary>
        public async Task<bool> MoveAsync(FWStorageFolder a_destinationFolder, string a_desiredNewName, FWCreationCollisionOption a_option = FWCreationCollisionOption.FailIfExists)
        {
            return await this.IFWStorageFileImpl.MoveAsync(a_destinationFolder, a_desiredNewName, a_option);
        }
        /// <summary>
        /// Asynchronously renames the file.
        /// </summary>
        public async Task<bool> RenameAsync(string a_desiredName)
        {
            return await this.IFWStorageFileImpl.RenameAsync(a_desiredName);
        }
        /// <summary>
        /// Asynchronously deletes the current file.
        /// </summary>
        public async Task<bool> DeleteAsync(FWStorageDeleteOption a_option = FWStorageDeleteOption.Default)
        {
            return await this.IFWStorageFileImpl.DeleteAsync(a_option);
        }
    }
}
