using VALVATOR.CoreTypes.Messaging;
using VALVATOR.UI;
using deVoid.Utils;

namespace VALVATOR.Networking
{
    /// <summary>
    /// Server side: loads the content-pack images that the ship states request for crew stations
    /// (header, login, module icons, star map, inventory icons, ...) and hands them back, to be sent to the
    /// clients by <see cref="ChunkedSpriteTransferer"/>.
    /// </summary>
    public class CrewStationSpriteLoader : SpriteLoaderBase
    {
        /// <summary>
        /// Public so other types can refer to the same subdirectory this loader reads from.
        /// </summary>
        public const string ResourcesSubdirectoryPath = "Images/";
        protected override string ResourcesSubdirectory => ResourcesSubdirectoryPath;

        protected override string ClassName => nameof(CrewStationSpriteLoader);

        /// <summary>
        /// Requests are handled only while this component is enabled. Signals sent while it is
        /// disabled are not answered.
        /// </summary>
        private void OnEnable()
        {
            Signals.Get<RequestCrewStationSpriteSignal>().AddListener(OnSpriteRequested);
        }

        private void OnDisable()
        {
            Signals.Get<RequestCrewStationSpriteSignal>().RemoveListener(OnSpriteRequested);
        }
    }
}
