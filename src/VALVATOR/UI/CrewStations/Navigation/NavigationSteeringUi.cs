/*
 * Applies the navigation module's steering settings. Init chooses hardware, onscreen or no
 * steering input; only the onscreen case shows the joystick container and enables its input, and
 * the hardware case loads the hardware steering scene additively. It also stores the hardware helm
 * vertical inversion flag and answers inversion requests from the signal bus with that stored
 * value.
 */
using VALVATOR.Config.CrewStations;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Motion;
using VALVATOR.Ship.Shared;
using deVoid.Utils;
using EditorAttributes;
using Template.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VALVATOR.UI.CrewStations.Navigation
{
    public class NavigationSteeringUi : MonoBehaviour, INavigationModuleSettingsConsumer
    {
        [SerializeField] private GameObject steeringContainer;
        [SerializeField] private OnscreenJoystick joystick;
        [SerializeField] private OnscreenJoystickSteeringInput joystickSteeringInput;
        [SerializeField, SceneDropdown] private string hardwareSteeringScene;
        [SerializeField, ReadOnly] private bool invertHardwareVerticalAxis;

        private void Awake()
        {
            // The listener is added in Awake and removed in OnDestroy, so requests are answered
            // even while this object is inactive; before Init the answer is the serialized
            // default.
            Signals.Get<RequestHardwareVerticalAxisInversionSignal>().AddListener(OnHardwareVerticalAxisInversionRequested);
        }

        private void OnDestroy()
        {
            Signals.Get<RequestHardwareVerticalAxisInversionSignal>().RemoveListener(OnHardwareVerticalAxisInversionRequested);
        }

        public void Init(NavigationModuleSettings settings)
        {
            invertHardwareVerticalAxis = settings.invertHardwareHelmVerticalAxis;
            switch (settings.steeringInputType)
            {
                case SteeringInputType.Hardware:
                    steeringContainer.SetActive(false);
                    if (joystickSteeringInput != null)
                    {
                        joystickSteeringInput.enabled = false;
                    }
                    
                    // Additive loading keeps the current scene alive alongside the hardware
                    // steering scene. The load is asynchronous, so that scene's objects do not
                    // exist yet when Init returns.
                    SceneManager.LoadSceneAsync(hardwareSteeringScene, LoadSceneMode.Additive);
                    break;
                case SteeringInputType.Onscreen:
                    steeringContainer.SetActive(true);
                    if (joystickSteeringInput != null)
                    {
                        joystickSteeringInput.enabled = true;
                    }
                    break;
                case SteeringInputType.Disabled:
                    steeringContainer.SetActive(false);
                    if (joystickSteeringInput != null)
                    {
                        joystickSteeringInput.enabled = false;
                    }
                    break;
                // An unrecognised type logs an error and ends with input switched off, as in the
                // disabled case.
                default:
                    Debug.LogError($"[NavigationSteeringUi] Unknown steering input type: {settings.steeringInputType}");
                    steeringContainer.SetActive(false);
                    if (joystickSteeringInput != null)
                    {
                        joystickSteeringInput.enabled = false;
                    }

                    break;
            }
        }

        private void OnHardwareVerticalAxisInversionRequested(System.Action<bool> callback)
        {
            // The requester receives the value through its callback; a null callback is ignored.
            callback?.Invoke(invertHardwareVerticalAxis);
        }
    }
}
