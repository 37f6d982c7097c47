/*
 * Selects full tracks, stems, or all music files.
 */
namespace Core
{
    public enum MusicFileTypes
    {
        Track,
        Stem,
        All,
    }
}
