/*
 * Streams an HTTP download straight into a file on disk and reports each received chunk's byte
 * count through a callback. UpdateController builds one per request in GetWebRequest, points it at
 * a .tmp path, calls Close once Send has finished and then moves or deletes the file itself.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Experimental.Networking;

namespace Mideno.Common
{
    public class MDownloadHandler : DownloadHandlerScript
    {
        private FileStream _fileStream;
        private Action<int> _callback;

        public string tmpFilePath;

        public MDownloadHandler(string FilePath, Action<int> callback)
        {
            tmpFilePath = FilePath;

            DirectoryCheck();
            _callback = callback;
            // Append mode keeps any bytes already in the file, so a request whose Range header
            // starts at the file's current length continues it; callers that want a fresh download
            // delete the file before constructing the handler.
            _fileStream = File.Open(tmpFilePath, FileMode.Append);
        }

        private void DirectoryCheck()
        {
            string directory = Path.GetDirectoryName(tmpFilePath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        protected override bool ReceiveData(byte[] data, int dataLength)
        {
            if (data == null || data.Length < 1)
            {
                return false;
            }

            try
            {
                _fileStream.Write(data, 0, dataLength);
                // Flushing every chunk keeps the on-disk length current, and that length is what a
                // later resume reads as its start offset.
                _fileStream.Flush();
            }
            catch (Exception e)
            {
                _fileStream.Close();
                _fileStream.Dispose();

                JKDebug.LogError("e=" + e.Message, true);
                // Stops the download, which then reports an error.
                return false;
            }

            // Reached only after a successful write; the controller sums these lengths into its
            // overall progress total.
            _callback(dataLength);

            return base.ReceiveData(data, dataLength);
        }

        protected override void CompleteContent()
        {
            _fileStream.Close();
            _fileStream.Dispose();
        }

        // CompleteContent runs only for a finished download, so after an abort or a network
        // error the caller closes the file here.
        public void Close()
        {
            _fileStream.Close();
        }

        protected override void ReceiveContentLength(int contentLength)
        {
        }
    }
}
