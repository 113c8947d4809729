// Stand-in for UnityEngine.WWW: a real file:// or http:// GET, done before the constructor returns.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using UnityEngine.Experimental.Networking;

namespace UnityEngine
{
    public class WWW : CustomYieldInstruction, IDisposable
    {
        private AssetBundle _assetBundle;
        private byte[] _bytes;

        // Null on success; the exception text, or "404 NotFound" for an HTTP error status.
        public string error { get; private set; }

        public bool isDone
        {
            get { return true; }
        }

        public float progress
        {
            get { return 1f; }
        }

        public override bool keepWaiting
        {
            get { return false; }
        }

        public string text
        {
            get { return _bytes == null ? "" : Encoding.UTF8.GetString(_bytes); }
        }

        // Null when the body is not a bundle.
        public AssetBundle assetBundle
        {
            get
            {
                if (_assetBundle == null && _bytes != null)
                {
                    _assetBundle = AssetBundle.LoadFromMemory(_bytes);
                }
                return _assetBundle;
            }
        }

        /// <summary>
        /// Unlike Unity, where WWW downloads in the background and isDone stays false until it
        /// finishes, this stub completes the GET here, so isDone, progress and keepWaiting are
        /// fixed.
        /// </summary>
        public WWW(string url)
        {
            DownloadHandlerBuffer handler = new DownloadHandlerBuffer();
            try
            {
                long code = UnityWebRequest.Transfer(url, "GET", new Dictionary<string, string>(), handler, new Dictionary<string, string>());
                if (code >= 400)
                {
                    error = code + " " + (HttpStatusCode)code;
                }
                else
                {
                    _bytes = handler.data;
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }
        }

        public void Dispose()
        {
            _bytes = null;
        }
    }
}
