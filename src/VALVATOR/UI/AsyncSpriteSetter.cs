/*
 * Requests a sprite by path through a signal and shows it on the image. The sprite is applied only
 * while the component exists and the path is still the latest one requested.
 */
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI
{
    public class AsyncSpriteSetter : MonoBehaviour
    {
        [SerializeField] private Image image;

        private string _requestedPath;

        public void SetSprite(string path)
        {
            // Remembering the path lets an answer to an older request be dropped.
            _requestedPath = path;
            Signals.Get<FdRequestSensorSpriteSignal>().Dispatch(path, sprite => OnSpriteLoaded(path, sprite));
        }

        private void OnSpriteLoaded(string path, Sprite sprite)
        {
            // A later request supersedes this one
            if (this == null || path != _requestedPath)
            {
                return;
            }

            image.sprite = sprite;
        }
    }
}
