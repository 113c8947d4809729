// Stand-in for UnityEngine.Experimental.Networking (UnityWebRequest, download handlers): real file:// and http:// transfers, done within Send().
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;

namespace UnityEngine.Experimental.Networking
{
    public class UnityWebRequest : IDisposable
    {
        private static readonly HttpClient Client = new HttpClient();

        public string url;
        public string method;
        public DownloadHandler downloadHandler;
        public bool chunkedTransfer;
        public bool disposeDownloadHandlerOnDispose;
        // Set only by a failed connection or read; an HTTP error status is only in responseCode.
        public bool isError { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }

        private readonly Dictionary<string, string> _requestHeaders = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public UnityWebRequest() : this(null, "GET")
        {
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string url)
        {
            return new UnityWebRequest(url, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        }

        public void SetRequestHeader(string name, string value)
        {
            _requestHeaders[name] = value;
        }

        public string GetResponseHeader(string name)
        {
            string value;
            return _responseHeaders.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>
        /// Unlike Unity, where Send starts the transfer and returns an operation that finishes on
        /// later frames, this stub does the whole transfer before returning, so the returned
        /// AsyncOperation is already over and isError, error and responseCode are set.
        /// </summary>
        public AsyncOperation Send()
        {
            try
            {
                responseCode = Transfer(url, method, _requestHeaders, downloadHandler, _responseHeaders);
            }
            catch (Exception e)
            {
                isError = true;
                error = e.Message;
            }
            return new AsyncOperation();
        }

        // Nothing native to free here; the download handler is let go with the request when
        // disposeDownloadHandlerOnDispose is set.
        public void Dispose()
        {
            if (disposeDownloadHandlerOnDispose)
            {
                downloadHandler = null;
            }
        }

        // Reads url (GET or HEAD) and hands the body to handler in chunks; returns the HTTP status, 0 for a file.
        // Throws when the connection or the file read fails, or when the handler stops the transfer.
        internal static long Transfer(string url, string method, Dictionary<string, string> headers, DownloadHandler handler, Dictionary<string, string> responseHeaders)
        {
            long code = 0;
            Stream body;
            long length;
            if (url.StartsWith("file://"))
            {
                body = File.OpenRead(url.Substring("file://".Length));
                length = body.Length;
            }
            else
            {
                HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), url);
                foreach (KeyValuePair<string, string> h in headers)
                {
                    request.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                HttpResponseMessage response = Client.Send(request, HttpCompletionOption.ResponseHeadersRead);
                code = (long)response.StatusCode;
                foreach (var h in response.Headers)
                {
                    responseHeaders[h.Key] = string.Join(",", h.Value);
                }
                foreach (var h in response.Content.Headers)
                {
                    responseHeaders[h.Key] = string.Join(",", h.Value);
                }
                body = response.Content.ReadAsStream();
                length = response.Content.Headers.ContentLength ?? -1;
            }
            using (body)
            {
                if (handler != null)
                {
                    if (length >= 0)
                    {
                        handler.ReceiveContentLength((int)length);
                    }
                    byte[] buffer = new byte[16384];
                    int n;
                    while ((n = body.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (!handler.ReceiveData(buffer, n))
                        {
                            throw new IOException("Request aborted");
                        }
                    }
                    handler.CompleteContent();
                }
            }
            return code;
        }
    }

    public class DownloadHandler
    {
        // The whole body, kept only by DownloadHandlerBuffer.
        public virtual byte[] data
        {
            get { return null; }
        }

        protected internal virtual void ReceiveContentLength(int contentLength)
        {
        }

        // Returning false stops the transfer.
        protected internal virtual bool ReceiveData(byte[] data, int dataLength)
        {
            return true;
        }

        protected internal virtual void CompleteContent()
        {
        }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
        private readonly MemoryStream _buffer = new MemoryStream();

        public override byte[] data
        {
            get { return _buffer.ToArray(); }
        }

        protected internal override bool ReceiveData(byte[] data, int dataLength)
        {
            _buffer.Write(data, 0, dataLength);
            return true;
        }
    }

    public class DownloadHandlerScript : DownloadHandler
    {
    }
}
