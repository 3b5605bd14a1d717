/*
 * Sprite loader for sensor images in the "Images/" resources subfolder, which listens for sprite
 * requests on a signal bus while it is enabled. The flightDirector flag chooses which request
 * signal it answers, the flight director one or the regular one. OnDisable removes the listener
 * from that same signal.
 */
using System.Runtime.CompilerServices;
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using UnityEngine;

namespace VALVATOR.UI
{
    public class SensorSpriteLoader : SpriteLoaderBase
    {
        public const string ResourcesSubdirectoryPath = "Images/";
        protected override string ResourcesSubdirectory => ResourcesSubdirectoryPath;

        protected override string ClassName => nameof(SensorSpriteLoader);

        /// <summary>
        /// Read in both OnEnable and OnDisable, so it must not change while the component is
        /// enabled. Otherwise the removal targets a signal the listener was never added to, and the
        /// listener stays on the other signal.
        /// </summary>
        [SerializeField] 
        private bool flightDirector;

        private void OnEnable()
        {
            if (flightDirector)
            {
                Signals.Get<FdRequestSensorSpriteSignal>().AddListener(OnSpriteRequested);
            }

            else
            {
                Signals.Get<RequestSensorSpriteSignal>().AddListener(OnSpriteRequested);
            }
        }

        private void OnDisable()
        {
            if (flightDirector)
            {
                Signals.Get<FdRequestSensorSpriteSignal>().RemoveListener(OnSpriteRequested);
            }
            else
            {
                Signals.Get<RequestSensorSpriteSignal>().RemoveListener(OnSpriteRequested);
            }
        }
    }
}
