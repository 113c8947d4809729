using System;
using System.IO;
using UnityEngine;

namespace Mideno.Common
{
    public static class JKDebug
    {
        public static void Log(string msg)
        {
            Debug.Log(msg);
        }

        // toFile also keeps the message in the WSLog file.
        public static void LogError(string msg, bool toFile = false)
        {
            Debug.LogError(msg);
            if (toFile)
            {
                WSLog.Log(msg);
            }
        }
    }

    /// <summary>
    /// Appends time-stamped lines to WSLog.txt in the persistent folder, to be read after a run.
    /// </summary>
    public static class WSLog
    {
        public static void Log(string msg)
        {
            File.AppendAllText(Path.Combine(Application.persistentDataPath, "WSLog.txt"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + msg + Environment.NewLine);
        }
    }
}
