// Stand-in for the Windows Runtime file API (Windows.Storage) and its stream adapters, over
// System.IO: a StorageFile is a path on this machine.
using System.IO;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public enum FileAccessMode
    {
        Read,
        ReadWrite
    }

    public sealed class StorageFile
    {
        private readonly string m_path;

        private StorageFile(string a_path)
        {
            m_path = a_path;
        }

        public string Path
        {
            get { return m_path; }
        }

        public static Task<StorageFile> GetFileFromPathAsync(string a_path)
        {
            if (!File.Exists(a_path))
            {
                throw new FileNotFoundException(a_path);
            }

            return Task.FromResult(new StorageFile(a_path));
        }

        public Task<Stream> OpenStreamForReadAsync()
        {
            return Task.FromResult<Stream>(File.OpenRead(m_path));
        }

        public Task<IRandomAccessStream> OpenAsync(FileAccessMode a_mode)
        {
            FileAccess access = a_mode == FileAccessMode.Read ? FileAccess.Read : FileAccess.ReadWrite;
            return Task.FromResult<IRandomAccessStream>(new RandomAccessStream(File.Open(m_path, FileMode.Open, access, FileShare.ReadWrite)));
        }
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream
    {
    }

    public interface IOutputStream
    {
    }

    internal sealed class RandomAccessStream : IRandomAccessStream, IOutputStream
    {
        public readonly Stream Stream;

        public RandomAccessStream(Stream a_stream)
        {
            Stream = a_stream;
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStream(this IRandomAccessStream a_stream)
        {
            return ((RandomAccessStream)a_stream).Stream;
        }

        public static IOutputStream AsOutputStream(this Stream a_stream)
        {
            return new RandomAccessStream(a_stream);
        }

        public static Stream AsStreamForWrite(this IOutputStream a_stream)
        {
            return ((RandomAccessStream)a_stream).Stream;
        }
    }
}
