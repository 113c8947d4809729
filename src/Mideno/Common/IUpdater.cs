/*
 * Callbacks an updater raises: check result with counts and size, progress, completion, or failure
 * with an ECode.
 */
namespace Mideno.Common
{
    public interface IManager
    {
    }

    public interface IUpdater
    {
        void OnUpdateCheckEnd(string verCode, int totalAmount, long totalSize, string mType);
        void OnUpdateComplete();
        void OnUpdateFail(ECode code, string msg);
        void OnUpdateProgress(int completeAmount, int completeSize);
    }
}
