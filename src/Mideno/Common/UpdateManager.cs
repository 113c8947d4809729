/*
 * Singleton facade over UpdateController: constructing it records itself in INSTANCE, which the
 * controller reads for DisableUpdate, and wires UpdateBehaviour.INSTANCE in as both callback
 * target and coroutine host, so that instance must exist first. The other methods forward
 * unchanged. Assert is a small helper that throws a plain Exception when a check fails.
 */
using System;
using UnityEngine;

namespace Mideno.Common
{
    public class UpdateManager : IManager
    {
        public static UpdateManager INSTANCE { get; private set; }
        public bool DisableUpdate { get { return UpdateBehaviour.INSTANCE.DisableUpdate; } }
        private IUpdater _updater;
        private MonoBehaviour _monoBehaviour;
        private UpdateController _updateController;

        public UpdateManager()
        {
            INSTANCE = this;
            _updater = UpdateBehaviour.INSTANCE;
            _monoBehaviour = UpdateBehaviour.INSTANCE;
            _updateController = new UpdateController(_updater, _monoBehaviour);
        }

        public void StartUpdateCheck()
        {
            _updateController.StartUpdateCheck();
        }

        public void StartUpdateSource()
        {
            _updateController.StartUpdateSource();
        }

        public UpdateState GetCurUpdateState()
        {
            return _updateController.GetCurUpdateState();
        }

        /// <summary>
        /// Runs only the AssetBundleManager record initialisation and then the given callback,
        /// instead of the normal completion notification.
        /// </summary>
        public void OnCancleUpdateInit(Action callback)
        {
            _updateController.OnUpdateComplete(callback);
        }
    }

    public class Assert
    {
        public static void NotNull(object argument, string message)
        {
            if (argument == null)
            {
                throw new Exception(message);
            }
        }
        public static void IsTrue(bool expression, string message)
        {
            if (!expression)
            {
                throw new Exception(message);
            }
        }
    }
}
