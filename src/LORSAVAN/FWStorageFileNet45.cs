/*
 * Wraps one filesystem path as a file handle. GetFileFromPathAsync resolves and stores the full
 * path, and every other member reads or replaces it. Below OS version 6.2, streams open through
 * plain System.IO; otherwise they open through the Windows.Storage StorageFile API, falling back
 * to System.IO if that throws. Move and rename share one helper that applies the collision option,
 * and the stored path is updated only after that helper returns.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Storage;

namespace LORSAVAN
{
  public class FWStorageFileNet45 : IFWStorageFile
  {
    private string m_path;

    public string Path
    {
      [MethodImpl(MethodImplOptions.NoInlining)] get
      {
        return this.m_path;
      }
    }

    public string Name
    {
      [MethodImpl(MethodImplOptions.NoInlining)] get
      {
        return System.IO.Path.GetFileName(this.m_path);
      }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task<bool> GetFileFromPathAsync(string a_path)
    {
      // The path is stored even when the file is missing, so a false result still leaves the
      // handle pointing there; relative paths resolve against the current directory.
      this.m_path = System.IO.Path.GetFullPath(a_path);
      return File.Exists(this.m_path);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task<Stream> OpenStreamForReadAsync()
    {
      if (Environment.OSVersion.Version < new System.Version(6, 2))
        return File.OpenRead(this.m_path);
      return await this.OpenStorageFileStreamAsync("read");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task<Stream> OpenStreamForWriteAsync()
    {
      // StorageFile.GetFileFromPathAsync needs an existing file, so an empty one is created first
      // and its handle disposed before reopening.
      if (!File.Exists(this.m_path))
        File.Create(this.m_path).Dispose();
      if (Environment.OSVersion.Version < new System.Version(6, 2))
        return File.OpenWrite(this.m_path);
      return await this.OpenStorageFileStreamAsync("write");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private async Task<Stream> OpenStorageFileStreamAsync(string a_access)
    {
      try
      {
        StorageFile storageFile = await StorageFile.GetFileFromPathAsync(this.m_path);
        // Any access value other than "read" opens the file read-write rather than write-only.
        if (a_access == "read")
          return await storageFile.OpenStreamForReadAsync();
        return (await storageFile.OpenAsync(FileAccessMode.ReadWrite)).AsStream();
      }
      catch
      {
        // Any failure from the Storage API lands here, reopening with the same access through
        // System.IO; the write branch requires the file to exist and shares read-write access.
        return a_access == "read" ? System.IO.File.OpenRead(this.m_path) : System.IO.File.Open(this.m_path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
      }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void MoveFile(string a_source, string a_destination, FWCreationCollisionOption a_option)
    {
      // For any option other than FailIfExists or ReplaceExisting, an existing destination stays,
      // and File.Move then throws because it does not overwrite.
      if (File.Exists(a_destination))
      {
        if (a_option == FWCreationCollisionOption.FailIfExists)
          throw new Exception("The destination file already exists.");
        if (a_option == FWCreationCollisionOption.ReplaceExisting)
          File.Delete(a_destination);
      }
      File.Move(a_source, a_destination);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task<bool> MoveAsync(FWStorageFolder a_destinationFolder, string a_desiredNewName, FWCreationCollisionOption a_option)
    {
      // The handle's path changes only after the move succeeds; a throwing move leaves m_path
      // pointing at the source.
      // An empty or null name keeps the current file name.
      string newPath = System.IO.Path.Combine(a_destinationFolder.Path, string.IsNullOrEmpty(a_desiredNewName) ? System.IO.Path.GetFileName(this.m_path) : a_desiredNewName);
      this.MoveFile(this.m_path, newPath, a_option);
      this.m_path = newPath;
      return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task<bool> RenameAsync(string a_desiredName)
    {
      // Example: m_path C:\data\a.txt with desired name b.txt gives directory C:\data and newPath
      // C:\data\b.txt.
      string directoryName = System.IO.Path.GetDirectoryName(this.m_path);
      string newPath = directoryName;
      // With no directory part, newPath stays equal to the directory name, so the move targets that
      // value rather than the desired name.
      if (!string.IsNullOrEmpty(directoryName))
        newPath = System.IO.Path.Combine(directoryName, a_desiredName);
      // FailIfExists makes renaming onto an existing name throw, so m_path keeps the old value.
      this.MoveFile(this.m_path, newPath, FWCreationCollisionOption.FailIfExists);
      this.m_path = newPath;
      return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task<bool> DeleteAsync(FWStorageDeleteOption option)
    {
      // File.Delete raises no error when the file is already absent, so this returns true in that
      // case too.
      File.Delete(this.m_path);
      return true;
    }
  }
}
