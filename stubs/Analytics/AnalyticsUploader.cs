// Stand-in for the analytics upload client: instead of sending events to the analytics backend it appends each one as a JSON line to analytics.jsonl in Application.persistentDataPath.
using System.IO;
using UnityEngine;

namespace Renrebex.Analytics {
    public class AnalyticsUploader {
        public string FilePath {
            get { return Path.Combine(Application.persistentDataPath, "analytics.jsonl"); }
        }

        public void Upload(string eventJson) {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.AppendAllText(FilePath, eventJson + "\n");
        }
    }
}
