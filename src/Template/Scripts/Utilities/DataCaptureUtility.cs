/*
 * Collects one row of session and device data plus a message on each Log call, and sends it to a
 * web form, to a local CSV file, or to both. Each output has its own editor and build flag. A
 * single component instance, held in a static field, supplies all settings. Awake claims that
 * instance and Start fills the fixed device values and the CSV path. Log copies those values and
 * appends the message. It hands the same list first to the form sender and then to the CSV writer,
 * which prepends a timestamp. A static semaphore keeps CSV writes from interleaving.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using ZLinq;
using UnityEngine;
using UnityEngine.Networking;

namespace Template.Scripts.Utilities
{
    public class DataCaptureUtility : MonoBehaviour
    {

        /// <summary>
        /// Set by the first instance to wake; every static method reads its settings through it.
        /// </summary>
        static DataCaptureUtility _instance;
        
        [Header("Google Form Settings")] 
        [SerializeField] bool saveToGoogleFormInBuild = true;
        [SerializeField] bool saveToGoogleFormInEditor = false;
        [SerializeField] string formUrl = "https://docs.google.com/forms/blahblahblah/formResponse";
        
        [Header("CSV Settings")]
        [SerializeField] bool saveToCsvInBuild = true;
        [SerializeField] bool saveToCsvInEditor = true;
        [SerializeField] string fileName = "DataCapture.csv";
        static string _csvPath;
        /// <summary>
        /// Allows one writer at a time, so one call finishes its empty-file check, header write and
        /// row append before another call starts.
        /// </summary>
        static readonly SemaphoreSlim CsvWriteLock = new(1, 1);

        /// <summary>
        /// The order must match the value list Log builds: the nine values in
        /// GenerateBoilerplateData order, then the message. The form sender pairs them by index,
        /// and the CSV header lists them in this order.
        /// </summary>
        [Header("Data Capture Settings")]
        [SerializeField] List<DataCapturePoint> dataCapturePoints = new()
        {
            new DataCapturePoint { header = "Session ID", googleFormEntryId = "entry.xxxxxxxxxx" },
            new DataCapturePoint { header = "Device ID", googleFormEntryId = "entry.xxxxxxxxxx" },
            new DataCapturePoint { header = "Device Name", googleFormEntryId = "entry.xxxxxxxxxx" },
            new DataCapturePoint { header = "Device Type", googleFormEntryId = "entry.xxxxxxxxxx" },
            new DataCapturePoint { header = "Device Model", googleFormEntryId = "entry.xxxxxxxxxx" },
            new DataCapturePoint { header = "Platform", googleFormEntryId = "entry.xxxxxxxxxx" },
            new DataCapturePoint { header = "Operating System", googleFormEntryId = "entry.xxxxxxxxxx" },
            new DataCapturePoint { header = "System Memory", googleFormEntryId = "entry.xxxxxxxxxx" },
            new DataCapturePoint { header = "App Version", googleFormEntryId = "entry.xxxxxxxxxx" },
            new DataCapturePoint { header = "Message", googleFormEntryId = "entry.xxxxxxxxxx" }
        };

        [Header("Test Data")] 
        [SerializeField] string testMessage = "Test Message";

        /// <summary>
        /// Filled once in Start; Log copies it so that no call's additions reach the shared list.
        /// </summary>
        readonly List<string> _boilerplateData = new();
        
        /// <summary>
        /// Used for the CSV timestamp column; the format has no commas, so the field needs no
        /// sanitizing.
        /// </summary>
        const string TimestampFormat = "yyyy-MM-dd_HH-mm-ss";
        /// <summary>
        /// Holds no ASCII comma, so a value passed through SanitizeCsvInput cannot split into extra
        /// columns.
        /// </summary>
        const string CommaReplacement = "，\uFE00";

        void Awake()
        {
            if (_instance == null)
            {
                _instance = this;
            }
            else
            {
                // Removes only this duplicate component, not its GameObject, and leaves the first
                // instance in charge.
                Destroy(this);
            }
        }

        void Start()
        {
            GenerateBoilerplateData();
            // Log depends on this having run, since both the values and the path are set here.
            _csvPath = GenerateCsvPath();
        }

        public static void Log(string message)
        {
            // A fresh copy per call, because the CSV writer inserts a timestamp and rewrites
            // entries in place.
            List<string> dataToCapture = _instance._boilerplateData.AsValueEnumerable().ToList();
            dataToCapture.Add(message);
            
            // Must run before the CSV call. CaptureDataToCsv inserts its timestamp synchronously
            // before its first await, which would shift every index the form sender reads.
            CaptureDataToGoogleForm(dataToCapture);
            CaptureDataToCsv(dataToCapture).Forget();
        }
        
        static async UniTask CaptureDataToCsv(List<string> data)
        {
            if (Application.isEditor)
            {
                if (!_instance.saveToCsvInEditor) return;
            }
            else
            {
                if (!_instance.saveToCsvInBuild) return;
            }

            // After this insert the list has one more entry than dataCapturePoints, which matches
            // the extra Timestamp column in GenerateCsvHeaders.
            data.Insert(0, DateTime.Now.ToString(TimestampFormat)); // Also inserts a timestamp
            for (var i = 0; i < data.Count; i++) data[i] = SanitizeCsvInput(data[i]);
            
            await CsvWriteLock.WaitAsync();
            try
            {
                // A missing or zero-length file gets the header first, so a file emptied by
                // ClearAllCsvData regains its header with the next row.
                if (!System.IO.File.Exists(_csvPath) || new System.IO.FileInfo(_csvPath).Length == 0)
                {
                    string header = string.Join(",", GenerateCsvHeaders());
                    await FileUtilities.WriteToFileAsync(_csvPath, header + Environment.NewLine);
                }

                string line = string.Join(",", data) + Environment.NewLine;
                await FileUtilities.AppendToFileAsync(_csvPath, line);
            }
            finally
            {
                CsvWriteLock.Release();
            }
        }

        static List<string> GenerateCsvHeaders()
        {
            List<string> headers = new()
            {
                "Timestamp"
            };
            foreach (DataCapturePoint dataCapturePoint in _instance.dataCapturePoints)
            {
                headers.Add(dataCapturePoint.header);
            }
            return headers;
        }
        
        /// <summary>
        /// A null value becomes an empty field, and every comma becomes CommaReplacement.
        /// </summary>
        static string SanitizeCsvInput(string input)
        {
            return input?.Replace(",", CommaReplacement) ?? "";
        }

        [ContextMenu("Clear All CSV Data")]
        async void ClearAllCsvData()
        {
            try
            {
                // Recomputed so the menu command works even before Start has set the path.
                _csvPath = GenerateCsvPath();
                await FileUtilities.WriteToFileAsync(_csvPath, string.Empty);
            }
            catch (Exception e)
            {
                Debug.LogError($"[{nameof(DataCaptureUtility)}] Failed to clear the CSV file: {e.Message}");
            }
        }
        
        [ContextMenu("Delete CSV")]
        async void DeleteCsv()
        {
            try
            {
                _csvPath = GenerateCsvPath();
                if (System.IO.File.Exists(_csvPath))
                {
                    // The delete runs on a thread pool thread; an exception there comes back
                    // through the await into the catch below.
                    await UniTask.RunOnThreadPool(() =>
                    {
                        System.IO.File.Delete(_csvPath);
                    });
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[{nameof(DataCaptureUtility)}] Failed to delete the CSV file: {e.Message}");
            }
        }

        static void CaptureDataToGoogleForm(List<string> data)
        {
            if (Application.isEditor)
            {
                if (!_instance.saveToGoogleFormInEditor) return;
            }
            else
            {
                if (!_instance.saveToGoogleFormInBuild) return;
            }

            Dictionary<string, string> entryData = new();
            // Walks the configured points rather than the data, so data must hold at least as many
            // values. Each entry ID must also be distinct, since Dictionary.Add throws on a
            // repeated key.
            for (var i = 0; i < _instance.dataCapturePoints.Count; i++)
            {
                // Add each data point to the dictionary
                entryData.Add(_instance.dataCapturePoints[i].googleFormEntryId, data[i]);
            }

            // Prepare the form data
            // Fire-and-forget: submit in background without blocking
            WWWForm formData = new();
            foreach (var entry in entryData)
            {
                formData.AddField(entry.Key, entry.Value);
            }
            
            // Not awaited; the outcome shows up only in the log.
            SubmitGoogleForm(formData).Forget();
        }

        static async UniTask SubmitGoogleForm(WWWForm formData)
        {
            // Submit form
            using UnityWebRequest www = UnityWebRequest.Post(_instance.formUrl, formData);
            try
            {
                // UniTask throws UnityWebRequestException when a request fails. It is swallowed
                // here so that the error check below reports every failure in one place.
                await www.SendWebRequest();
            }
            catch (UnityWebRequestException)
            {
            }
            if (string.IsNullOrEmpty(www.error))
            {
                Debug.Log($"[{nameof(DataCaptureUtility)}] Google Form data submitted successfully!");
            }
            else
            {
                Debug.LogError($"[{nameof(DataCaptureUtility)}] Error submitting Google Form data: {www.error}");
            }
        }

        [EditorAttributes.Button("Submit Test Data")]
        void SubmitTestData()
        {
            // Log needs the instance and the values set in Awake and Start, which run only in Play
            // Mode.
            if (!Application.isPlaying)
            {
                Debug.LogError($"[{nameof(DataCaptureUtility)}] Analytics can only be captured in Play Mode.");
                return;
            }
            Log(testMessage);
        }
        
        void GenerateBoilerplateData()
        {
            // A new ID each run, so every row from one session shares it.
            _boilerplateData.Add(Guid.NewGuid().ToString()); // Session ID
            _boilerplateData.Add(SystemInfo.deviceUniqueIdentifier); // Device ID
            _boilerplateData.Add(SystemInfo.deviceName); // Device Name
            _boilerplateData.Add(SystemInfo.deviceType.ToString()); // Device Type
            _boilerplateData.Add(SystemInfo.deviceModel); // Device Model
            _boilerplateData.Add(Application.platform.ToString()); // Platform
            _boilerplateData.Add(SystemInfo.operatingSystem); // Operating System
            _boilerplateData.Add(SystemInfo.systemMemorySize.ToString()); // System Memory
            _boilerplateData.Add(Application.version); // App version
        }

        static string GenerateCsvPath()
        {
            // Uses the parent of Application.dataPath. In the editor that is the project folder,
            // since dataPath ends in Assets. An empty string is used when there is no parent.
            return FileUtilities.NormalizePathSeparators(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.dataPath) ?? string.Empty, _instance.fileName));
        }
    }

    /// <summary>
    /// Pairs one CSV column name with the form field ID that receives the value at the same
    /// position.
    /// </summary>
    [Serializable]
    public class DataCapturePoint
    {
        public string header;
        public string googleFormEntryId;
    }
}
