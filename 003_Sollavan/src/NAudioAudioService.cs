using System;
using System.IO;
using Core.Audio;
using MediaDevice;
using NAudio.Wave;

namespace Sollavan
{
    /// <summary>
    /// The program's IAudioService, handing the work on to NAudio's managed readers and writers.
    /// </summary>
    public class NAudioAudioService : IAudioService
    {
        private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private string _localFile;

        public void ConvertWavToAiff(string sourcePath, string targetPath)
        {
            using (var reader = new WaveFileReader(sourcePath))
            {
                AiffFileWriter.CreateAiffFile(targetPath, reader);
            }
        }

        /// <summary>
        /// Cuts the file down, in place, to durationInSeconds taken from its middle. A file no longer
        /// than that is left as it is. WAV is cut by samples, MP3 by whole frames.
        /// </summary>
        public bool ExtractAudioSnippetFromMiddle(string pathToTargetAudioFile, int durationInSeconds)
        {
            string tempPath = pathToTargetAudioFile + ".snippet";
            try
            {
                bool cut;
                if (IsWave(pathToTargetAudioFile))
                {
                    cut = CutWave(pathToTargetAudioFile, tempPath, durationInSeconds);
                }
                else
                {
                    cut = CutMp3(pathToTargetAudioFile, tempPath, durationInSeconds);
                }

                if (cut)
                {
                    File.Delete(pathToTargetAudioFile);
                    File.Move(tempPath, pathToTargetAudioFile);
                }
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Error(string.Format("Failed extracting snippet from [{0}]: {1}", pathToTargetAudioFile, ex));
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
                return false;
            }
        }

        public bool SetLocalFile(string filepath)
        {
            if (string.IsNullOrEmpty(filepath) || !File.Exists(filepath))
            {
                _localFile = null;
                return false;
            }
            _localFile = filepath;
            return true;
        }

        /// <summary>
        /// The duration of the file SetLocalFile selected; zero when none is selected or it cannot
        /// be read.
        /// </summary>
        public TimeSpan GetDuration()
        {
            if (_localFile == null)
            {
                return TimeSpan.Zero;
            }
            try
            {
                using (var stream = File.OpenRead(_localFile))
                {
                    return TimeSpan.FromSeconds(SimulatedMediaDevice.ReadDurationSeconds(stream));
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error(string.Format("Failed reading duration of [{0}]: {1}", _localFile, ex.Message));
                return TimeSpan.Zero;
            }
        }

        private static bool IsWave(string path)
        {
            var header = new byte[4];
            using (var stream = File.OpenRead(path))
            {
                stream.Read(header, 0, 4);
            }
            return System.Text.Encoding.ASCII.GetString(header) == "RIFF";
        }

        private static bool CutWave(string sourcePath, string targetPath, int durationInSeconds)
        {
            using (var reader = new WaveFileReader(sourcePath))
            {
                double total = reader.TotalTime.TotalSeconds;
                if (total <= durationInSeconds)
                {
                    return false;
                }
                int blockAlign = reader.WaveFormat.BlockAlign;
                long bytesPerSecond = reader.WaveFormat.AverageBytesPerSecond;
                long start = (long)((total - durationInSeconds) / 2 * bytesPerSecond);
                start -= start % blockAlign;
                long length = durationInSeconds * bytesPerSecond;
                length -= length % blockAlign;

                reader.Position = start;
                using (var writer = new WaveFileWriter(targetPath, reader.WaveFormat))
                {
                    var buffer = new byte[bytesPerSecond];
                    while (length > 0)
                    {
                        int read = reader.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
                        if (read == 0)
                        {
                            break;
                        }
                        writer.Write(buffer, 0, read);
                        length -= read;
                    }
                }
            }
            return true;
        }

        private static bool CutMp3(string sourcePath, string targetPath, int durationInSeconds)
        {
            double total;
            using (var stream = File.OpenRead(sourcePath))
            {
                total = SimulatedMediaDevice.ReadDurationSeconds(stream);
            }
            if (total <= durationInSeconds)
            {
                return false;
            }
            double start = (total - durationInSeconds) / 2;
            double end = start + durationInSeconds;

            using (var stream = File.OpenRead(sourcePath))
            using (var target = File.Create(targetPath))
            {
                double position = 0;
                Mp3Frame frame;
                while ((frame = Mp3Frame.LoadFromStream(stream)) != null && position < end)
                {
                    if (position >= start)
                    {
                        target.Write(frame.RawData, 0, frame.RawData.Length);
                    }
                    position += (double)frame.SampleCount / frame.SampleRate;
                }
            }
            return true;
        }
    }
}
