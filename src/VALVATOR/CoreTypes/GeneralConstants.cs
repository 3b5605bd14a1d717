namespace VALVATOR.CoreTypes
{
	public static class GeneralConstants
	{
		// File-browser filters (extensions without the dot) for the content the loaders read.
		public static readonly string[] AudioExtensions = { "mp3", "ogg", "wav" };
		/// <summary>
		/// Lowercase, without the leading dot.
		/// </summary>
		public static readonly string[] ImageExtensions = { "png", "jpg" };
		public static readonly string[] VideoExtensions = { "mp4", "webm", "mov" };
	}
}
