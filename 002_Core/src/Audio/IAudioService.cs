/*
 * Abstracts audio work. GetDuration takes no path, so it reports on the file set by SetLocalFile
 * or other state held by the implementation.
 */
namespace Core.Audio
{
    using System;

    public interface IAudioService
    {
        void ConvertWavToAiff(string sourcePath, string targetPath);

        bool ExtractAudioSnippetFromMiddle(string pathToTargetAudioFile, int durationInSeconds);
        bool SetLocalFile(string filepath);
        TimeSpan GetDuration();
    }
}
