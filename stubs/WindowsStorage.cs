// Stand-in for the Windows Runtime file API (Windows.Storage) and its stream adapters, over
// System.IO: a StorageFile is a path on this machine, and an application URI (ms-appx:///path)
// names a file under this program's folder. Operations are plain tasks, which AsTask hands on.
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage.FileProperties;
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
            // A missing file throws here, when the method is called, not when the task is awaited
            // as a Windows Runtime operation would fail.
            if (!File.Exists(a_path))
            {
                throw new FileNotFoundException(a_path);
            }

            return Task.FromResult(new StorageFile(a_path));
        }

        public string ContentType
        {
            get { return global::System.Web.MimeMapping.GetMimeMapping(m_path); }
        }

        public static Task<StorageFile> GetFileFromApplicationUriAsync(Uri a_uri)
        {
            return GetFileFromPathAsync(global::System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, a_uri.LocalPath.TrimStart('/')));
        }

        public Task<BasicProperties> GetBasicPropertiesAsync()
        {
            return Task.FromResult(new BasicProperties((ulong)new FileInfo(m_path).Length));
        }

        public Task<Stream> OpenStreamForReadAsync()
        {
            // Windows Runtime streams share the file: one that was read can be written next.
            return Task.FromResult<Stream>(new FileStream(m_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        }

        public Task<IRandomAccessStream> OpenAsync(FileAccessMode a_mode)
        {
            FileAccess access = a_mode == FileAccessMode.Read ? FileAccess.Read : FileAccess.ReadWrite;
            return Task.FromResult<IRandomAccessStream>(new RandomAccessStream(File.Open(m_path, FileMode.Open, access, FileShare.ReadWrite)));
        }
    }
}

namespace Windows.Storage.FileProperties
{
    public sealed class BasicProperties
    {
        internal BasicProperties(ulong a_size)
        {
            Size = a_size;
        }

        public ulong Size { get; private set; }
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

    public interface IInputStream
    {
    }

    public enum InputStreamOptions
    {
        None,
        Partial,
        ReadAhead
    }

    /// <summary>
    /// Reads from an input stream in loads: LoadAsync brings up to the given count of bytes in,
    /// ReadString takes them out as UTF-8 text.
    /// </summary>
    public sealed class DataReader
    {
        private readonly Stream m_stream;

        private readonly MemoryStream m_loaded = new MemoryStream();

        public DataReader(IInputStream a_stream)
        {
            m_stream = ((RandomAccessStream)a_stream).Stream;
        }

        public InputStreamOptions InputStreamOptions { get; set; }

        /// <summary>
        /// InputStreamOptions is ignored: one read may bring fewer bytes than asked even under
        /// None, where Windows waits for the full count or the end.
        /// </summary>
        public async Task<uint> LoadAsync(uint a_count)
        {
            byte[] buffer = new byte[a_count];
            int read = await m_stream.ReadAsync(buffer, 0, buffer.Length);
            long position = m_loaded.Position;
            m_loaded.Seek(0, SeekOrigin.End);
            m_loaded.Write(buffer, 0, read);
            m_loaded.Position = position;
            return (uint)read;
        }

        public string ReadString(uint a_length)
        {
            byte[] text = new byte[a_length];
            if (m_loaded.Read(text, 0, text.Length) < text.Length)
            {
                throw new InvalidOperationException("Not enough data loaded");
            }

            return global::System.Text.Encoding.UTF8.GetString(text);
        }
    }

    /// <summary>
    /// Buffers what is written until StoreAsync sends it to the output stream.
    /// </summary>
    public sealed class DataWriter
    {
        private readonly Stream m_stream;

        private readonly MemoryStream m_buffer = new MemoryStream();

        public DataWriter(IOutputStream a_stream)
        {
            m_stream = ((RandomAccessStream)a_stream).Stream;
        }

        public uint WriteString(string a_value)
        {
            byte[] bytes = global::System.Text.Encoding.UTF8.GetBytes(a_value);
            m_buffer.Write(bytes, 0, bytes.Length);
            return (uint)bytes.Length;
        }

        public async Task<uint> StoreAsync()
        {
            uint length = (uint)m_buffer.Length;
            await m_stream.WriteAsync(m_buffer.GetBuffer(), 0, (int)length);
            m_buffer.SetLength(0);
            return length;
        }

        public async Task<bool> FlushAsync()
        {
            await m_stream.FlushAsync();
            return true;
        }
    }

    internal sealed class RandomAccessStream : IRandomAccessStream, IOutputStream, IInputStream
    {
        public readonly Stream Stream;

        public RandomAccessStream(Stream a_stream)
        {
            Stream = a_stream;
        }
    }
}

namespace Windows.Networking.Sockets
{
    public sealed class StreamSocket : IDisposable
    {
        private readonly global::System.Net.Sockets.TcpClient m_client;

        internal StreamSocket(global::System.Net.Sockets.TcpClient a_client)
        {
            m_client = a_client;
            InputStream = new RandomAccessStream(a_client.GetStream());
            OutputStream = (IOutputStream)InputStream;
        }

        public IInputStream InputStream { get; private set; }

        public IOutputStream OutputStream { get; private set; }

        public void Dispose()
        {
            m_client.Close();
        }
    }

    public sealed class StreamSocketListenerConnectionReceivedEventArgs : EventArgs
    {
        internal StreamSocketListenerConnectionReceivedEventArgs(StreamSocket a_socket)
        {
            Socket = a_socket;
        }

        public StreamSocket Socket { get; private set; }
    }

    /// <summary>
    /// Accepts TCP connections on the port it is bound to, on every local address, and raises
    /// ConnectionReceived for each.
    /// </summary>
    public sealed class StreamSocketListener
    {
        public event Action<StreamSocketListener, StreamSocketListenerConnectionReceivedEventArgs> ConnectionReceived;

        public Task BindServiceNameAsync(string a_port)
        {
            // Only a numeric port works here; a service name makes int.Parse throw.
            global::System.Net.Sockets.TcpListener listener = new global::System.Net.Sockets.TcpListener(global::System.Net.IPAddress.Any, int.Parse(a_port));
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    StreamSocket socket = new StreamSocket(await listener.AcceptTcpClientAsync());
                    ConnectionReceived?.Invoke(this, new StreamSocketListenerConnectionReceivedEventArgs(socket));
                }
            });
            return Task.CompletedTask;
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<T> AsTask<T>(this Task<T> a_operation)
        {
            return a_operation;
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
