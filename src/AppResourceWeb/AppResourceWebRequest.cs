/*
 * Serves files packaged with the app through the System.Net.WebRequest API by resolving the
 * request Uri with StorageFile.GetFileFromApplicationUriAsync. Each Begin method builds an
 * AsyncResult and invokes the callback on the caller's thread before returning. The callback's
 * matching End call then does the blocking file lookup and marks the result completed.
 * AppResourceWebResponse reads size, type and content from the resolved StorageFile, and it also
 * blocks on each async call.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using Windows.Storage;
namespace AppResourceWeb
{
    class AppResourceWebRequest : System.Net.WebRequest
    {
        /// <summary>
        /// Application URI that both End methods resolve; the lookup is repeated on every End call
        /// rather than stored.
        /// </summary>
        Uri uri;
        string method;

        public override IWebProxy Proxy
        {
            get { return DefaultWebProxy; }
            set { }
        }

        public AppResourceWebRequest(Uri uri)
        {
            this.uri = uri;
        }

        public override void Abort()
        {

        }

        /// <summary>
        /// Completion token shared by one Begin/End pair; Result holds whatever the End method
        /// produced.
        /// </summary>
        class AsyncResult<T> : IAsyncResult
        {
            object obj;
            Mutex mutex;
            bool iscompleted;
            internal T Result;

            public AsyncResult(object obj)
            {
                this.obj = obj;
                // The mutex starts owned by the constructing thread, so AsyncWaitHandle stays
                // unsignaled until IsCompleted is set to true, which releases it.
                mutex = new Mutex(true);
                iscompleted = false;
            }

            public object AsyncState
            {
                get { return obj; }
            }

            public WaitHandle AsyncWaitHandle
            {
                get { return mutex; }
            }

            public bool CompletedSynchronously
            {
                get { return false; }
            }

            public bool IsCompleted
            {
                get
                {
                    return iscompleted;
                }

                internal set
                {
                    iscompleted = value;
                    if (iscompleted)
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }

        public override IAsyncResult BeginGetRequestStream(AsyncCallback callback, object state)
        {
            AsyncResult<Stream> ret = new AsyncResult<Stream>(state);
            // The callback runs before this method returns, so an End call made inside it receives
            // this same object.
            callback.Invoke(ret);
            return ret;
        }

        public override Stream EndGetRequestStream(IAsyncResult ar)
        {
            // ar must come from BeginGetRequestStream; any other IAsyncResult makes the cast null,
            // and assigning Result then throws.
            var ret = ar as AsyncResult<Stream>;
            var t = StorageFile.GetFileFromApplicationUriAsync(uri).AsTask<StorageFile>();
            // Reading t.Result blocks until the file lookup finishes; the returned stream is
            // opened for reading that file.
            System.Threading.Tasks.Task<Stream> task = t.Result.OpenStreamForReadAsync();
            task.Wait();
            ret.Result = task.Result;
            ret.IsCompleted = true;
            return ret.Result;
        }

        public override WebHeaderCollection Headers
        {
            get
            {
                // A new empty collection is returned on every get, so headers added to it are not
                // kept.
                return new WebHeaderCollection();
            }

            set
            {
            }
        }

        public override string Method
        {
            get { return method; }
            set { method = value; }
        }

        public override Uri RequestUri
        {
            get { return uri; }
        }

        public override IAsyncResult BeginGetResponse(AsyncCallback callback, object state)
        {
            AsyncResult<AppResourceWebResponse> ret = new AsyncResult<AppResourceWebResponse>(state);
            callback.Invoke(ret);
            return ret;
        }

        internal class AppResourceWebResponse : WebResponse
        {
            StorageFile file;

            internal AppResourceWebResponse(StorageFile file)
            {
                this.file = file;
            }

            public override long ContentLength
            {
                get
                {
                    var t = file.GetBasicPropertiesAsync().AsTask<Windows.Storage.FileProperties.BasicProperties>();
                    t.Wait();
                    // Size is an unsigned byte count; the cast turns it into the signed long that
                    // WebResponse expects.
                    return (long)t.Result.Size;
                }
            }

            public override string ContentType
            {
                get { return file.ContentType; }
            }

            public override Stream GetResponseStream()
            {
                var t = file.OpenStreamForReadAsync();
                t.Wait();
                return t.Result;
            }

            public override Uri ResponseUri
            {
                // Built from the file's local path, so it differs from the application Uri that
                // was requested.
                get { return new Uri(file.Path); }
            }
        }

        public override string ContentType
        {
            get
            {
                return "Windows-1252";
            }

            set
            {
            }
        }

        public override WebResponse EndGetResponse(IAsyncResult ar)
        {
            // ar must come from BeginGetResponse, or the cast yields null.
            var ret = ar as AsyncResult<AppResourceWebResponse>;
            var t = StorageFile.GetFileFromApplicationUriAsync(uri).AsTask<StorageFile>();
            t.Wait();
            // Only the file handle is wrapped here; content is not read until GetResponseStream
            // opens it.
            AppResourceWebResponse resp = new AppResourceWebResponse(t.Result);
            ret.Result = resp;
            ret.IsCompleted = true;
            return ret.Result;
        }
    }
}
