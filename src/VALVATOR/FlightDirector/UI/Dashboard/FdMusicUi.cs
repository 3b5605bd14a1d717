/*
 * Music version of the picker: it lists album folders under Audio/Music/, sends
 * Audio.SetMusicAlbum with the chosen album, and follows MusicAlbumChangedSignal.
 */
namespace VALVATOR.FlightDirector.UI.Dashboard
{
	using UnityEngine;
	using VALVATOR.CoreTypes.Messaging;

	public class FdMusicUi: FdMusicAndSkyboxUiBase
	{
		////////////////////////////////////////////////////////////////////////////
		/// EXPORT
		////////////////////////////////////////////////////////////////////////////
		protected override string ResourcesSubdirectory => "Audio/Music/";
		protected override string ClassName => nameof(FdMusicUi);
		protected override string TargetCueType => "Audio.SetMusicAlbum";
		protected override deVoid.Utils.ASignal<int, string> TargetSignal => deVoid.Utils.Signals.Get<MusicAlbumChangedSignal>();
		/// <summary>
		/// A new payload is built on each read, so it holds the SelectedItem value at the moment
		/// the cue is created.
		/// </summary>
		protected override object DataObject => new { Album = SelectedItem };
	}
}
