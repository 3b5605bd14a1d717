/*
 * Drives a decryption mini-game for one mail message. The player matches an adjustable waveform to
 * a target one with two 0..10 sliders, and the distance sets an encryption level from 0 to 100.
 * That level decides how many characters of the shown body are swapped for symbols, and the
 * progress gauges show 100 minus the level. LoadMessage forces full encryption until Decrypt is
 * pressed. Done either returns to the scrambled view at the new level or, at level 0, shows the
 * plain text and sends a cue marking the mail as not encrypted for the assigned ship.
 */
using System;
using VALVATOR.CoreTypes;
using VALVATOR.Scripting;
using EditorAttributes;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI.CrewStations
{
    public class CryptologyUi : MonoBehaviour
    {
        [SerializeField] protected AssignedShip assignedShip;

        [Header("Encrypted Window References")]
        [SerializeField] private TextMeshProUGUI encryptedText;
        [SerializeField] private HexButton decryptButton;

        [Header("Encryption")]
        [SerializeField, ReadOnly] private int encryptionLevel;
        [SerializeField, ReadOnly] private int targetWavelength;
        [SerializeField, ReadOnly] private int targetAmplitude;
        [SerializeField, ReadOnly] private int currentWavelength;
        [SerializeField, ReadOnly] private int currentAmplitude;
        /// <summary>
        /// Pool of symbols that scrambled characters are replaced with; a character is picked by
        /// index.
        /// </summary>
        [SerializeField] private string gibberish = "#$%&@~`€¥¢£₽₩฿₮₭₸₶₳₤₥﷼௹૱৳₴₺Ω℥℔+−×÷±∓=∩∪∞∃∀∂∅∆∇⊂⊃⊄⊅≤≥><∑∏√∫∴≃⊙";

        [Header("Waveform Calibration")]
        [SerializeField] private float minHorScale;
        [SerializeField] private float maxHorScale;
        [SerializeField] private float minVertScale;
        [SerializeField] private float maxVertScale;
        
        [Header("Decrypting Window References")]
        [SerializeField] private Transform targetWaveform;
        [SerializeField] private Transform adjustableWaveform;
        [SerializeField] private Slider wavelengthSlider;
        [SerializeField] private Slider amplitudeSlider;
        [SerializeField] private HexButton doneButton;

        [Header("Decrypted Window References")]
        [SerializeField] private TextMeshProUGUI decryptedText;
        [SerializeField] private ScrollRect scrollRect;

        [Header("Scene References")]
        [SerializeField] private GameObject noMessageContainer;
        [SerializeField] private GameObject encryptedContainer;
        [SerializeField] private GameObject decryptingContainer;
        [SerializeField] private GameObject decryptedContainer;
        [SerializeField] private RingGauge[] decryptionProgressMeters;
        
        private MailMessage _selectedMessage;
        
        private bool _forceFullEncryption;
        /// <summary>
        /// While true, CalculateEncryptionLevel returns early. This keeps the 100 forced by
        /// LoadMessage from being overwritten when setting the target waveform or moving a slider
        /// triggers a recalculation. OnDecryptButtonClicked clears it.
        /// </summary>
        private bool _suppressEncryptionLevelUpdate;

        private void OnEnable()
        {
            wavelengthSlider.onValueChanged.AddListener(SetCurrentWavelength);
            amplitudeSlider.onValueChanged.AddListener(SetCurrentAmplitude);

            decryptButton.onClick.AddListener(OnDecryptButtonClicked);
            doneButton.onClick.AddListener(OnDoneButtonClicked);
        }

        private void OnDisable()
        {
            wavelengthSlider.onValueChanged.RemoveListener(SetCurrentWavelength);
            amplitudeSlider.onValueChanged.RemoveListener(SetCurrentAmplitude);

            decryptButton.onClick.RemoveListener(OnDecryptButtonClicked);
            doneButton.onClick.RemoveListener(OnDoneButtonClicked);
        }

        /// <summary>
        /// The slider ranges are fixed at 0..10 here, matching the clamp in the setters and the
        /// division by 10 in CalculateEncryptionLevel. Syncing the current values then scales the
        /// adjustable waveform once.
        /// </summary>
        private void Start()
        {
            wavelengthSlider.minValue = 0;
            wavelengthSlider.maxValue = 10;

            amplitudeSlider.minValue = 0;
            amplitudeSlider.maxValue = 10;
            
            SetCurrentWavelength(wavelengthSlider.value);
            SetCurrentAmplitude(amplitudeSlider.value);
        }

        /// <summary>
        /// For encrypted mail the level is forced to 100 and the gauges snap to 0 before
        /// SetTargetWaveform runs. That call recalculates the level, but suppression keeps the full
        /// scramble in place. Unencrypted mail goes straight to the plain-text view.
        /// </summary>
        public void LoadMessage(MailMessage newSelectedMessage)
        {
            _selectedMessage = newSelectedMessage;
            
            _forceFullEncryption = _selectedMessage.Encrypted;
            _suppressEncryptionLevelUpdate = _forceFullEncryption;
            if (_forceFullEncryption) {
                encryptionLevel = 100;
                UpdateEncryptionGauges(true);
            }
            
            if (_selectedMessage.Encrypted) {
                SetTargetWaveform(_selectedMessage.EncryptionWavelength, _selectedMessage.EncryptionAmplitude);
                ShowEncryptedWindow();
            } else {
                ShowDecryptedWindow();
            }
        }

        private void OnDecryptButtonClicked()
        {
            // Lifting suppression here means the level follows the sliders from now on; it is
            // first recomputed from the current slider settings.
            _suppressEncryptionLevelUpdate = false;
            _forceFullEncryption = false;
            
            CalculateEncryptionLevel();
            ShowDecryptingWindow();
        }

        private void OnDoneButtonClicked()
        {
            CalculateEncryptionLevel();
            ExitDecrypting();
        }

        /// <summary>
        /// Any level above 0 returns to the scrambled view, re-encrypted at the new level. Only an
        /// exact match on both sliders (level 0) reveals the text and issues the cue.
        /// </summary>
        private void ExitDecrypting()
        {
            if (encryptionLevel > 0) {
                ShowEncryptedWindow();
            }
            else {
                ShowDecryptedWindow();
                
                Cue.CreateAndExecute("Communications.SetMailEncrypted", new
                {
                    id = _selectedMessage.MessageId,
                    value = false
                }, assignedShip.Id);
            }
        }

        internal void ShowNoMessageWindow()
        {
            noMessageContainer.SetActive(true);
            encryptedContainer.SetActive(false);
            decryptingContainer.SetActive(false);
            decryptedContainer.SetActive(false);
        }

        private void ShowEncryptedWindow()
        {
            encryptedText.text = Encrypt(_selectedMessage.Body.ToUpper());
            noMessageContainer.SetActive(false);
            encryptedContainer.SetActive(true);
            decryptingContainer.SetActive(false);
            decryptedContainer.SetActive(false);
        }

        private void ShowDecryptingWindow()
        {
            noMessageContainer.SetActive(false);
            encryptedContainer.SetActive(false);
            decryptingContainer.SetActive(true);
            decryptedContainer.SetActive(false);
        }

        private void ShowDecryptedWindow()
        {
            decryptedText.text = _selectedMessage.Body.ToUpper();
            scrollRect.verticalNormalizedPosition = 1;
            
            noMessageContainer.SetActive(false);
            encryptedContainer.SetActive(false);
            decryptingContainer.SetActive(false);
            decryptedContainer.SetActive(true);
        }

        /// <summary>
        /// Each character uses a Random seeded with MessageId + i, so the scramble decision and the
        /// symbol are the same every time for a given message. Raising the level only adds
        /// scrambled positions, because the first draw per position never changes. A character is
        /// replaced when its draw in 0..100 is at or below the level, so at 100 every character is
        /// replaced except spaces and newlines. Those always stay, which keeps the word and line
        /// layout.
        /// </summary>
        private string Encrypt(string textToEncrypt)
        {
            var encryptedMessage = "";

            for (var i = 0; i < textToEncrypt.Length; i++)
            {
                var rng = new System.Random(_selectedMessage.MessageId + i);
                if (rng.Next(0, 101) <= encryptionLevel
                    && textToEncrypt[i] != ' '
                    && textToEncrypt[i] != '\n')
                {
                    encryptedMessage += gibberish[rng.Next(0, gibberish.Length)].ToString();
                }
                else
                {
                    encryptedMessage += textToEncrypt[i].ToString();
                }
            }

            return encryptedMessage;
        }

        /// <summary>
        /// Integer Random.Range excludes its upper bound, so 11 yields targets from 0 to 10,
        /// matching the slider range.
        /// </summary>
        [ContextMenu("Set Random Encryption")]
        private void SetRandomEncryption()
        {
            SetTargetWaveform(UnityEngine.Random.Range(0, 11), UnityEngine.Random.Range(0, 11));
        }

        /// <summary>
        /// The stored value is clamped and truncated to a whole step for scoring, while the
        /// waveform is scaled by the raw slider value, so a fractional slider shows a fractional
        /// scale.
        /// </summary>
        private void SetCurrentWavelength(float newCurrentWavelength)
        {
            currentWavelength = (int)Mathf.Clamp(newCurrentWavelength, 0, 10);
            AdjustWavelength(newCurrentWavelength, adjustableWaveform);
        }

        private void SetCurrentAmplitude(float newCurrentAmplitude)
        {
            currentAmplitude = (int)Mathf.Clamp(newCurrentAmplitude, 0, 10);
            AdjustAmplitude(newCurrentAmplitude, adjustableWaveform);
        }

        private void SetTargetWaveform(int newTargetWavelength, int newTargetAmplitude)
        {
            targetWavelength = newTargetWavelength;
            targetAmplitude = newTargetAmplitude;
            
            AdjustWavelength(targetWavelength, targetWaveform);
            AdjustAmplitude(targetAmplitude, targetWaveform);
        }

        /// <summary>
        /// Maps the value through the wavelength slider's range into minHorScale..maxHorScale; with
        /// range 0..10, a value of 5 gives the midpoint scale. This is used for both the target and
        /// the adjustable waveform, and every call recalculates the level.
        /// </summary>
        private void AdjustWavelength(float newSliderValue, Transform waveform)
        {
            var waveformScale = waveform.localScale;

            var newScaleX = Mathf.Lerp(minHorScale, maxHorScale,
                Mathf.InverseLerp(wavelengthSlider.minValue, wavelengthSlider.maxValue, newSliderValue));

            waveformScale.x = newScaleX;
            waveform.localScale = waveformScale;
            
            CalculateEncryptionLevel();
        }

        /// <summary>
        /// Same mapping as AdjustWavelength, but on the Y scale, using the amplitude slider's range
        /// and minVertScale..maxVertScale.
        /// </summary>
        private void AdjustAmplitude(float newSliderValue, Transform waveform)
        {
            var waveformScale = waveform.localScale;

            var newScaleY = Mathf.Lerp(minVertScale, maxVertScale,
                Mathf.InverseLerp(amplitudeSlider.minValue, amplitudeSlider.maxValue, newSliderValue));
            waveformScale.y = newScaleY;
            waveform.localScale = waveformScale;
            
            CalculateEncryptionLevel();
        }

        /// <summary>
        /// Each axis contributes up to 50 points, in proportion to its distance out of 10. For
        /// example, target (3, 7) and current (5, 6) give 0.2 * 50 + 0.1 * 50 = 15, so 15% of
        /// characters are scrambled and the gauges show 85.
        /// </summary>
        private void CalculateEncryptionLevel()
        {
            if (_suppressEncryptionLevelUpdate) {
                return;
            }
            
            var wavelengthScore = Mathf.Abs(currentWavelength - targetWavelength) / 10f;
            var amplitudeScore = Mathf.Abs(currentAmplitude - targetAmplitude) / 10f;
            
            encryptionLevel = (int)(wavelengthScore * 50 + amplitudeScore * 50);
            UpdateEncryptionGauges();
        }

        /// <summary>
        /// When immediate is true the gauges jump straight to the value; LoadMessage uses this when
        /// forcing full encryption. Otherwise they use SetPercent.
        /// </summary>
        private void UpdateEncryptionGauges(bool immediate = false)
        {
            foreach (var gauge in decryptionProgressMeters) {
                if (immediate) {
                    gauge.SetPercentNow(100 - encryptionLevel);
                } else {
                    gauge.SetPercent(100 - encryptionLevel);
                }
            }
        }
    }
}
