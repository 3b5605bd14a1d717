/*
 * Fills an autocomplete combo box with folder paths found under a content-pack subdirectory, sends
 * a cue for the assigned ship when one is picked, and mirrors changes that a signal reports for
 * that ship. Subclasses supply the subdirectory, log tag, cue type, signal and cue payload through
 * the virtual properties. Awake and OnDestroy call into TargetSignal, so a subclass must return a
 * signal there. Start begins the folder scan on the thread pool, then on the main thread the paths
 * are sorted, stored in items and handed to the combo box.
 */
namespace VALVATOR.FlightDirector.UI.Dashboard
{
	using UnityEngine;
	using VALVATOR.CoreTypes;
	using UnityEngine.UI.Extensions;
	using System.Collections.Generic;
	using Cysharp.Threading.Tasks;
	using Template.Scripts.Utilities;
	using EditorAttributes;
	using VALVATOR.Config;
	using ZLinq;

	public class FdMusicAndSkyboxUiBase: MonoBehaviour
	{
		[SerializeField] protected AssignedShip assignedShip;

		[SerializeField] private AutoCompleteComboBoxModified comboBox;

		[Space(10)]
		[SerializeField][ReadOnly] private List<string> items;

		/// <summary>
		/// Assigned before the cue runs so that a subclass's DataObject can read the current
		/// choice.
		/// </summary>
		protected string SelectedItem;

		////////////////////////////////////////////////////////////////////////////
		/// EXPORT
		////////////////////////////////////////////////////////////////////////////
		protected virtual string ResourcesSubdirectory => null;
		protected virtual string ClassName => null;
		protected virtual string TargetCueType => null;
		protected virtual deVoid.Utils.ASignal<int, string> TargetSignal => null;
		protected virtual object DataObject => null;

		// LIFE CYCLE
		// --------------------------------------------------
		protected virtual void Awake()
		{
			comboBox.OnItemSelected.AddListener(OnItemSelected);
			TargetSignal.AddListener(OnItemChanged);
		}

		protected virtual void OnDestroy()
		{
			comboBox.OnItemSelected.RemoveListener(OnItemSelected);
			TargetSignal.RemoveListener(OnItemChanged);
		}

		private void Start()
		{
			LoadItemList().Forget();
		}

		// EVENT LISTENER
		// --------------------------------------------------
		private void OnItemSelected(string item)
		{
			// A null or empty selection sends no cue and leaves SelectedItem unchanged.
			if (string.IsNullOrEmpty(item))
			{
				return;
			}
			
			this.SelectedItem = item;
			Scripting.Cue.CreateAndExecute(this.TargetCueType, this.DataObject, assignedShip.Id);
		}

		// HELPERS
		// --------------------------------------------------
		private async UniTaskVoid LoadItemList()
		{
			var itemFolder = System.IO.Path.Combine(ConfigManager.ContentPackPath, FileUtilities.NormalizePathSeparators(ResourcesSubdirectory));
			
			if (!System.IO.Directory.Exists(itemFolder))
			{
				Debug.LogError($"[{this.ClassName}] Folder does not exist: {itemFolder}");
				return;
			}

			try
			{
				// Only folders that directly contain at least one file are kept, so a folder
				// holding only subfolders is left out while those subfolders are still listed.
				var allSubfolders = await UniTask.RunOnThreadPool(() =>
				{
					string[] allDirectories = System.IO.Directory.GetDirectories(itemFolder, "*", System.IO.SearchOption.AllDirectories);
					var filteredDirs = new List<string>(allDirectories.Length);

					foreach (var subfolder in allDirectories)
					{
						if (System.IO.Directory.GetFiles(subfolder).Length > 0)
						{
							filteredDirs.Add(subfolder);
						}
					}
					return filteredDirs.ToArray();
				});

				// The steps below change items and the combo box, so they have to run on the main
				// thread.
				await UniTask.SwitchToMainThread();

				// For example, a scanned path of the item folder followed by Rock\Live becomes
				// Rock/Live.
				var directories = allSubfolders.AsValueEnumerable()
					.Select(f => f.Replace(itemFolder, ""))
					.Select(f => f.Replace("\\", "/"))
					.ToList();

				var stringComparer = System.StringComparer.OrdinalIgnoreCase;

				// Top-level names come first, then nested paths, each group sorted ignoring case,
				// giving for example ambient, Rock, Rock/Live.
				var rootDirs = directories.AsValueEnumerable()
					.Where(f => !f.Contains("/"))
					.OrderBy(f => f, stringComparer);

				var subDirs = directories.AsValueEnumerable()
					.Where(f => f.Contains("/"))
					.OrderBy(f => f, stringComparer);

				items = rootDirs.Concat(subDirs).ToList();
				OnItemsLoaded();
			}
			catch (System.IO.IOException ex)
			{
				// After an IO or access error, items and the combo box keep their previous
				// contents.
				Debug.LogError($"[{this.ClassName}] Could not load folder: IOException - {ex.Message}");
			}
			catch (System.UnauthorizedAccessException ex)
			{
				Debug.LogError($"[{this.ClassName}] Could not load folder: UnauthorizedAccessException - {ex.Message}");
			}
		}

		private void OnItemsLoaded()
		{
			comboBox.SetAvailableOptions(items);
		}

		private void OnItemChanged(int objectId, string value)
		{
			// Signals that name another ship are ignored.
			if (this.assignedShip.Id != objectId)
				return;

			// Setting the value without notifying keeps OnItemSelected from firing, so no second
			// cue is sent for the change.
			comboBox.SetValueWithoutNotify(value);
		}
	}
}
