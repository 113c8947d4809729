using System;
using System.IO;
using LitJson;
using SimpleJSON;

namespace Mideno.Common
{
    /// <summary>
    /// The channel settings shipped in StreamingAssets/channel.json. The environment variable
    /// RES_URL overrides the resource server URL.
    /// </summary>
    public class ChannelInfo
    {
        public static readonly ChannelInfo INSTANCE = new ChannelInfo();

        public string resUrl;

        // The difficulty config's download URLs, [{"t": kind, "u": url}], each "u" given relative to resUrl.
        public JSONNode hrleUrls = new JSONArray();

        public void init()
        {
            string text = File.ReadAllText(AssetBundleManager.streamingPath + "channel.json");
            JsonData cfg = JsonMapper.ToObject(text);
            resUrl = Environment.GetEnvironmentVariable("RES_URL");
            if (string.IsNullOrEmpty(resUrl))
            {
                resUrl = (string)cfg["resUrl"];
            }
            if (!resUrl.EndsWith("/"))
            {
                resUrl += "/";
            }
            hrleUrls = JSONNode.Parse(text)["hrleUrls"];
            foreach (JSONNode url in hrleUrls.Childs)
            {
                url["u"] = resUrl + url["u"].Value;
            }
        }
    }
}
