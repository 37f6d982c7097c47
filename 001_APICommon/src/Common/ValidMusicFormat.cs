/*
 * Enumerates the music file formats treated as valid, including lossy, lossless and stem
 * groupings.
 */
namespace APICommon.Common
{
    public enum ValidMusicFormat
    {
        MpThree256,

        MpThree128,

        MpThree512,

        Wav,

        Aiff,

        Stem,

        Lossy,

        Lossless,

        LossyStem,

        LosslessStem
    }
}
