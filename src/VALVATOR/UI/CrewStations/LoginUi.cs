/*
 * Login screen of a crew station, behaving as the opposite of the header. It starts shown, hides
 * when this station's login signal turns true and shows again when it turns false. Init stores the
 * station name used to filter login signals, sets the title and dispatches a request for the login
 * image of this ship and station. Clicking login does not change local state. It executes a cue,
 * and the screen changes only when a matching CrewStationLoginChangedSignal arrives.
 */
using deVoid.Utils;
using VALVATOR.Config.CrewStations;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using Mirror;
using Template.Scripts.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI.CrewStations
{
    public class LoginUi : MonoBehaviour
    {
        [SerializeField]
        private AssignedShip assignedShip;
        [SerializeField]
        private ShowAndHideEffect showAndHideEffect;
        [SerializeField]
        private TextMeshProUGUI stationName;
        [SerializeField]
        private Button loginButton;
        [SerializeField]
        private Image icon;
        private string _stationName;
        /// <summary>
        /// Starts false, matching the screen being shown from Start.
        /// </summary>
        private bool _loggedIn;

        private void Awake()
        {
            loginButton.onClick.AddListener(OnLoginButtonClicked);
            Signals.Get<LoginImageChangedSignal>().AddListener(OnLoginImageReceived);
            Signals.Get<CrewStationLoginChangedSignal>().AddListener(OnLoginChanged);
        }

        private void OnDestroy()
        {
            loginButton.onClick.RemoveListener(OnLoginButtonClicked);
            Signals.Get<LoginImageChangedSignal>().RemoveListener(OnLoginImageReceived);
            Signals.Get<CrewStationLoginChangedSignal>().RemoveListener(OnLoginChanged);
        }

        private void Start()
        {
            showAndHideEffect.Show(true);
        }

        internal void Init(CrewStationDetails crewStationConfig)
        {
            _stationName = crewStationConfig.name;

            stationName.text = crewStationConfig.name.ToUpper();

            Signals.Get<RequestLoginImageCommandSignal>().Dispatch(assignedShip.Id, crewStationConfig.name, (NetworkConnectionToClient)null);
        }

        private void OnLoginButtonClicked()
        {
            // The anonymous object carries the station name and value as the cue's arguments, and
            // value is always true. The cue is executed against the assigned ship's Id.
            Cue.CreateAndExecute("CrewStations.SetLoggedIn", new { station = _stationName, value = true }, assignedShip.Id);
        }

        private void OnLoginImageReceived(int targetObjectId, Sprite newSprite)
        {
            if (targetObjectId != assignedShip.Id)
            {
                return;
            }

            icon.sprite = newSprite;
        }

        private void OnLoginChanged(int targetObjectId, string station, bool value)
        {
            if (targetObjectId != assignedShip.Id || station != _stationName)
            {
                return;
            }

            // A repeated value is ignored, so the show/hide animation is not replayed. Because
            // _loggedIn starts false, an initial false signal leaves the screen shown.
            if (_loggedIn == value)
            {
                return;
            }

            _loggedIn = value;

            if (value)
            {
                showAndHideEffect.Hide(false);
            }
            else
            {
                showAndHideEffect.Show(false);
            }
        }
    }
}
