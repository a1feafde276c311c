/*
 * Connects two kinds of I/O to framework types. One is a client stream that opens a socket when it
 * is constructed, appends each received chunk to the end of its own buffer, and serves positioned
 * reads from that buffer. The other is a folder object that turns create, get and delete requests
 * into System.IO directory and file calls. In the stream, the socket callback and ReadStream share
 * the buffer under a lock on the instance, and ewh passes the signal from the callback to the
 * reader. The folder needs GetFolderFromPathAsync to be called first, because every instance
 * method combines names with the path it stores.
 */
using System;
using System.Threading.Tasks;
using RenneRa;
using System.IO;

using JBusType;

using System.Runtime.Remoting.Messaging;



namespace LORSAVAN
{
    public class FWNetworkStreamClient : FWNetworkStream
    {

        FWSocket fwSocket;

		/// <summary>
		/// The stream is already open when construction returns, so a further OpenStream call on
		/// the same instance is rejected.
		/// </summary>
		public FWNetworkStreamClient(Uri a_uri, UrlResolver.ResolveOptions a_opt, string a_sessionId) : base(a_uri, a_opt, a_sessionId)

		{

            OpenStream();
            
        }

        public void OpenStream()
        {

            // Opening twice is rejected; the socket is created and connected before the base
            // stream is marked open. The data handler is attached once the stream can signal
            // readers, so bytes that arrive before any WriteStream are buffered.
            if(Closed)
            { 
                fwSocket = new FWSocket();
			    // The endpoint is built from the protocol, host and port fields held by the base
			    // class.
			    fwSocket.Connect(protocol + "://" + host + ":" + port);

                base.OpenStream();
                fwSocket.onData = onDataSocket;
                return;
		    }
		    else
		    {
			    throw new JsonRpcException(-32000, "NetworkStream has already been opened", null);
		    }

        }

        public override void WriteStream(JBusType.json a_data, int a_position)

        {
            byte[] bytes = (byte[])a_data;

            if (Closed)
			{
				throw new JsonRpcException(-32000, "NetworkStream has already been closed", null);
			}
			// The whole data is sent; a position has no meaning on the wire.
			fwSocket.Write(bytes, 0, bytes.Length);
        }

        public override json ReadStream(int a_position, int a_length)

		{
            if (Closed)
			{
				throw new JsonRpcException(-32000, "NetworkStream has already been closed", null);
			}

            // Blocks until onDataSocket signals ewh, so a read does not go ahead before the socket
            // has delivered data.
            ewh.WaitOne();

            // The socket thread appends under the same lock, so a read sees whole writes.
            lock (this)
            {
                int position = checkPosition(a_position);
                int length = checkLength(a_length, position);
                byte[] bytes = new byte[length];

                // Seeking to the requested position first is needed because onDataSocket leaves
                // the stream position at the end after each append.
                this.Seek(position, SeekOrigin.Begin);
                this.Read(bytes, 0, length);

                return new json(bytes);
            }
            

		}

        public override void CloseStream()
        {
			fwSocket.Close();

			base.CloseStream();

        }
        
        /// <summary>
        /// Socket data callback: appends the received bytes at the end of the stream, then
        /// releases any ReadStream waiting on ewh.
        /// </summary>
        void onDataSocket(IFWSocketClient a_client, byte[] a_data, int a_size)
        {
			lock (this)
			{
				// Seeking to the end before writing puts each append after all earlier data,
				// wherever the last ReadStream left the position. Only the first a_size bytes of
				// a_data are taken.
				this.Seek(0, SeekOrigin.End);
				this.Write(a_data,0,a_size);
			}

            ewh.Set();
        }
    }
    
    public class FWStorageFolderNet45 : IFWStorageFolder
    {
        #region プロパティー
		private string _Path;
		public string Path {
			get {
			return _Path;
			}
		}
        #endregion

        public void GetFolderFromPathAsync (string a_path)
		{
			// Stores the absolute form, resolving relative input against the current working
			// directory. The method does not check that the folder exists.
			_Path = System.IO.Path.GetFullPath (a_path);
		}

		public static async Task<FWStorageFolder> CreateFolderFromPathAsync(string a_path)
		{
			FWStorageFolder ret = null;;

			//親フォルダまでは必ず作成しておく
		    var path=System.IO.Path.GetFullPath(a_path);
			// The existence check uses the full path, but the returned folder keeps a_path as it
			// was given. CreateDirectory also creates any missing parent folders.
			if (System.IO.Directory.Exists(path))
			{
		       	ret = new LORSAVAN.FWStorageFolder (a_path);
				return ret;
			}
			// フォルダ作成
			System.IO.Directory.CreateDirectory(path);
			
		    ret = new LORSAVAN.FWStorageFolder (a_path);
			return ret;
		}

		public async Task<FWStorageFolder> CreateFolderAsync(string   a_name,FWCreationCollisionOption a_option)
		{
			FWStorageFolder ret = null;;

		    var path=System.IO.Path.Combine(this._Path,a_name);
			if (System.IO.Directory.Exists(path))
			{
			    // An existing folder throws with either of these two options. With any other
			    // option, the existing folder is returned.
			    if(a_option==FWCreationCollisionOption.FailIfExists) {
			      throw new Exception("FailIfExists");
			    } else if(a_option==FWCreationCollisionOption.ReplaceExisting) {
			      throw new Exception("ReplaceExisting");
			    }
			} else {
          //フォルダは必ず作成する
				System.IO.Directory.CreateDirectory(path);
			}
		    ret = new LORSAVAN.FWStorageFolder (path);

			return ret;
		}

		public async Task<FWStorageFolder> GetFolderAsync(string  a_folderName)
		{
            FWStorageFolder ret =null;;

            var path=System.IO.Path.Combine(this._Path,a_folderName);
			if (System.IO.Directory.Exists(path))
			{
                ret = new LORSAVAN.FWStorageFolder (path);
				return ret;
			}
			//フォルダがなければエラーを返す
			throw new System.IO.FileNotFoundException ();
		}

		public async Task<FWStorageFile> CreateFileAsync(string a_fileName,FWCreationCollisionOption a_option)
		{
			FWStorageFile ret=null;;

            var path=System.IO.Path.Combine(this._Path,a_fileName);
			if (System.IO.File.Exists(path))
			{
			    // With any option other than these two, the existing file is kept unchanged and
			    // returned.
			    if(a_option==FWCreationCollisionOption.FailIfExists) {
						throw new Exception ("FailIfExists");
			    } else if(a_option==FWCreationCollisionOption.ReplaceExisting) {
						// ReplaceExisting deletes the file and creates it again empty.
						System.IO.File.Delete (path);
						// Dispose releases the handle that File.Create opens, so the new empty
						// file is not left locked.
						System.IO.File.Create (path).Dispose();
			    }
			} else {
					System.IO.File.Create (path).Dispose();
			}
            ret = new LORSAVAN.FWStorageFile (path);

			return ret;
		}

		public async Task<FWStorageFile> GetFileAsync(string a_name)
		{
			FWStorageFile ret =null;;

            var path=System.IO.Path.Combine(this._Path,a_name);
			if (System.IO.File.Exists(path))
			{
			    ret = new LORSAVAN.FWStorageFile (path);
				return ret;
			}
			//該当ファイルがなければエラーを返す
			throw new System.IO.FileNotFoundException ();
		}

		public async Task DeleteAsync(FWStorageDeleteOption a_option)
		{
			// Deletes recursively, so every file and subfolder under the stored path is removed as
			// well.
			System.IO.Directory.Delete(this._Path,true);
		}

    }
}
