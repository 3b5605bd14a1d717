/*
 * Performs the main menu's two scene transitions. ExitToScene plays a flash, fades out the menu
 * canvases and loads a target scene additively, holding activation until a fixed delay has passed
 * and loading has reached 0.9. It then disables the menu's audio listener and event system and
 * unloads the MainMenu scene. LoadStageSceneAsync loads the Stage scene additively behind the
 * menu, makes it the active scene, keeps the current skybox and can be cancelled through its
 * token.
 */
using Cysharp.Threading.Tasks;
using VALVATOR.Visuals.Effects;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace VALVATOR.UI.MainMenu
{
    public class MainMenuExiter : MonoBehaviour
    {
        [SerializeField] private Material blackSkybox;
        [SerializeField] private FlashEffect flashEffect;
        [SerializeField] private AudioListener audioListener;
        [SerializeField] private EventSystem eventSystem;
        [SerializeField] private CanvasGroup[] canvasGroups;

        [SerializeField] private float delayBeforeHideEverything = 0.75f;
        [SerializeField] private float delayBeforeSceneActivation = 1.5f;

        /// <summary>
        /// Guards ExitToScene against overlapping calls and stays set for the whole run of
        /// ExitToSceneAsync.
        /// </summary>
        private bool _transitionInProgress;

        internal async UniTask ExitToScene(string sceneName)
        {
            if (_transitionInProgress) return;
            await ExitToSceneAsync(sceneName);
        }

        private async UniTask ExitToSceneAsync(string sceneName)
        {
            _transitionInProgress = true;
            // The flag comes from PlayerPrefs and defaults to enabled (1) when the key was never
            // set.
            flashEffect.PlayFlashEffect(PlayerPrefs.GetInt("Play Connection Sound Effect", 1) == 1);
            // Not awaited, so the fade runs alongside the scene load.
            HideEverything().Forget();
            var sceneLoadRequest = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive);

            if (sceneLoadRequest != null)
            {
                sceneLoadRequest.allowSceneActivation = false;

                // With the default 1.5, this waits at least 1500 ms even if loading finishes
                // sooner.
                await UniTask.WhenAll(
                    UniTask.Delay((int)(delayBeforeSceneActivation * 1000)),
                    WaitForSceneLoadReady(sceneLoadRequest)
                );

                sceneLoadRequest.allowSceneActivation = true;

                await UniTask.WaitUntil(() => sceneLoadRequest.isDone);
                audioListener.enabled = false;
                eventSystem.enabled = false;
                await WaitForSceneToBeReady(sceneName);
            }
            
            // Runs whether or not a load request was created.
            SceneManager.UnloadSceneAsync(SceneManager.GetSceneByName("MainMenu"));

            _transitionInProgress = false;
        }

        private static async UniTask WaitForSceneToBeReady(string sceneName)
        {
            await UniTask.WaitUntil(() => SceneManager.GetSceneByName(sceneName).IsValid());
            await UniTask.Yield();
        }

        internal async UniTask LoadStageSceneAsync(System.Threading.CancellationToken ct = default)
        {
            // Making Stage the active scene switches RenderSettings to that scene's lighting, so
            // the menu's skybox is captured here and restored afterwards.
            var currentSkybox = RenderSettings.skybox;
            var sceneLoadRequest = SceneManager.LoadSceneAsync("Stage", LoadSceneMode.Additive);
            
            if (sceneLoadRequest != null)
            {
                sceneLoadRequest.allowSceneActivation = false;
                await WaitForSceneLoadReady(sceneLoadRequest, ct);
                sceneLoadRequest.allowSceneActivation = true;
                await UniTask.WaitUntil(() => sceneLoadRequest.isDone, cancellationToken: ct);
                SceneManager.SetActiveScene(SceneManager.GetSceneByName("Stage"));
                RenderSettings.skybox = currentSkybox;
            }
        }
        
        /// <summary>
        /// While allowSceneActivation is false, Unity stops reporting progress at 0.9, so this loop
        /// ends once the scene is ready to activate. A cancelled token makes the yield throw.
        /// </summary>
        private static async UniTask WaitForSceneLoadReady(AsyncOperation sceneLoadRequest, 
            System.Threading.CancellationToken ct = default)
        {
            while (sceneLoadRequest.progress < 0.9f)
            {
                await UniTask.Yield(ct);
            }
        }
        
        /// <summary>
        /// Canvases lose interactivity at once but stay visible for delayBeforeHideEverything (750
        /// ms by default), and are then deactivated and the skybox turned black.
        /// </summary>
        private async UniTask HideEverything()
        {
            foreach (var canvasGroup in canvasGroups)
            {
                canvasGroup.interactable = false;
            }

            await UniTask.Delay((int)(delayBeforeHideEverything * 1000));
            
            foreach (var canvasGroup in canvasGroups)
            {
                canvasGroup.gameObject.SetActive(false);
            }

            RenderSettings.skybox = blackSkybox;
        }
    }
}
