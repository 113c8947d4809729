/*
 * Small helpers: a coroutine that asks a server for a file's size without downloading it, and
 * array membership tests by value or by predicate.
 */
using System;
using System.Collections;
using UnityEngine.Experimental.Networking;

namespace Mideno.Common
{
    public static class JKExtend
    {
        // Asks the server with HEAD; callback gets Content-Length, or -1 on failure.
        public static IEnumerator GetRemoteFileSize(UnityWebRequest request, string url, Action<long> callback)
        {
            request.url = url;
            request.method = "HEAD";
            yield return request.Send();
            long size;
            // A transport error, a non-200 status, or a missing or unparseable Content-Length all
            // give -1, so callers test for a negative size.
            if (request.isError || request.responseCode != 200 ||
                !long.TryParse(request.GetResponseHeader("Content-Length"), out size))
            {
                size = -1;
            }
            callback(size);
        }
    }

    public static class CommonFunctions
    {
        public static bool ContainInArray<T>(T[] array, T item)
        {
            return Array.IndexOf(array, item) >= 0;
        }

        public static bool ContainInArray<T>(T[] array, Predicate<T> match)
        {
            return Array.Exists(array, match);
        }
    }
}
