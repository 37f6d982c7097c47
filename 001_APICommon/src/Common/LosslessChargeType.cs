namespace APICommon.Common
{
    /// <summary>
    /// How a store charges for the lossless version of a track (see TrackDatasource.AddLosslessWeighting).
    /// </summary>
    public enum LosslessChargeType
    {
        ZERO,

        WAVONLY,

        PERCENTAGE,

        FIXED
    }
}
