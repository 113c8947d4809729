/*
 * Codes for why an update failed, with None for no failure, and the stages an update moves
 * through.
 */
namespace Mideno.Common
{
    public enum ECode
    {
        None,
        NotConnected,
        RemoteConfigConnectError,
        RemoteManifestConnectError,
        NotLocalManifest,
        GetRemoteSizeFail,
        SaveAssetBundleFail,
        DownloadAssetBundleFail,
        RemoveOldFileFail,
        LoadABundleFail,
    }

    public enum UpdateState
    {
        Checking,
        CheckEnd,
        Updateing,
        Complete,
        Fail,
    }
}
