using System;
using System.IO;
using log4net;

namespace Core
{
    /// <summary>
    /// Writes track tags and cover art into audio files (MP3, AIFF, WAV, FLAC and the other
    /// formats TagLib# reads).
    /// </summary>
    public static class Tagging
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Makes the file writable and writes the tags into it. Throws when the file is missing
        /// or its format can't be tagged.
        /// </summary>
        public static void PrepareAndTagFile(string pathToFile, TrackTAGS tagsToSet)
        {
            if (!File.Exists(pathToFile))
            {
                throw new FileNotFoundException("File to tag not found", pathToFile);
            }

            // Downloads are sometimes saved read-only, which would make the save fail.
            var attributes = File.GetAttributes(pathToFile);
            if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                File.SetAttributes(pathToFile, attributes & ~FileAttributes.ReadOnly);
            }

            LogWriter.Debug($"Tagging file [{pathToFile}] Artist[{tagsToSet.Artist}] Title[{tagsToSet.Title}]");
            using (var file = TagLib.File.Create(pathToFile))
            {
                var tag = file.Tag;
                if (!string.IsNullOrEmpty(tagsToSet.Title))
                    tag.Title = tagsToSet.Title;
                if (!string.IsNullOrEmpty(tagsToSet.Artist))
                    tag.Performers = new[] { tagsToSet.Artist };
                if (!string.IsNullOrEmpty(tagsToSet.Remixer))
                    tag.RemixedBy = tagsToSet.Remixer;
                if (!string.IsNullOrEmpty(tagsToSet.Album))
                    tag.Album = tagsToSet.Album;
                if (!string.IsNullOrEmpty(tagsToSet.Genre))
                    tag.Genres = new[] { tagsToSet.Genre };
                if (!string.IsNullOrEmpty(tagsToSet.Label))
                    tag.Publisher = tagsToSet.Label;
                if (!string.IsNullOrEmpty(tagsToSet.Comment))
                    tag.Comment = tagsToSet.Comment;
                if (!string.IsNullOrEmpty(tagsToSet.Key))
                    tag.InitialKey = tagsToSet.Key;
                if (tagsToSet.Year > 0)
                    tag.Year = (uint)tagsToSet.Year;
                if (tagsToSet.Bpm > 0)
                    tag.BeatsPerMinute = (uint)tagsToSet.Bpm;

                if (!string.IsNullOrEmpty(tagsToSet.CoverArtPath) && File.Exists(tagsToSet.CoverArtPath))
                {
                    var picture = new TagLib.Picture(tagsToSet.CoverArtPath)
                    {
                        Type = TagLib.PictureType.FrontCover
                    };
                    tag.Pictures = new TagLib.IPicture[] { picture };
                }

                file.Save();
            }
        }
    }
}
