namespace VALVATOR.Visuals.Video
{
    /// <summary>
    /// An unset field of this type holds Preserve, the zero value.
    /// </summary>
    public enum AspectRatio
    {
        Preserve, //Keeps the video’s aspect ratio.
        Fill, //Crops video to fit the overall dimensions.
        Stretch, //Scales video to match the dimensions and does not preserve aspect ratio. 
    }
}
