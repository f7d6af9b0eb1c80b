// Stand-in for the OCT display library's view mode enums.
namespace SpectralRadarControls
{
    /// <summary>
    /// How a display fits its image: Stretch fills the control, Bars keeps the aspect ratio and leaves bars.
    /// </summary>
    public enum AspectRatioModes
    {
        Stretch,
        Bars
    }

    /// <summary>
    /// What a volume display shows: the en-face intensity image or the volume.
    /// </summary>
    public enum VolumeViewModes
    {
        VIEWMODE_ENFACE_INTENSITY,
        VIEWMODE_VOLUME
    }
}
