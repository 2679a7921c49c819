/*
 * Plays audio files from the Data folder through a WPF MediaPlayer, repeating a clip the requested
 * number of times and then raising PlaybackCompleted. _repeatRemaining is the shared state:
 * PlayVoice sets it, OnMediaEnded counts it down and rewinds, and Stop, a failure or Dispose sets
 * it to zero, which also makes IsPlaying false. PlaybackCompleted is raised only when all repeats
 * finish, never after a stop or a failure. After Dispose, every method returns without doing
 * anything.
 */
using System;
using System.IO;
using System.Windows.Media;

namespace HanziFloat.Services
{
    public class VoiceService : IDisposable
    {
        private readonly MediaPlayer _player = new();
        /// <summary>
        /// Plays still to run, including the current one; 0 means idle.
        /// </summary>
        private int _repeatRemaining;
        private bool _disposed;
        private int _volume = 100;

        public VoiceService()
        {
            _player.MediaEnded += OnMediaEnded;
            _player.MediaFailed += OnMediaFailed;
            // MediaPlayer.Volume runs from 0.0 to 1.0, so the 0–100 value is divided by 100.
            _player.Volume = _volume / 100.0;
        }

        public event Action? PlaybackCompleted;

        public bool IsPlaying => _repeatRemaining > 0;

        public void PlayVoice(string relativePath, int times = 1)
        {
            if (_disposed) return;

            var fullPath = ResolveVoicePath(relativePath);
            if (fullPath == null)
            {
                // A missing file still stops the previous clip, so it does not keep playing under
                // the new request.
                Stop();
                return;
            }

            try
            {
                Stop();
                // Stop has already cleared the old count; a times value below 1 still plays once,
                // so 0 or -2 becomes 1.
                _repeatRemaining = Math.Max(1, times);
                _player.Open(new Uri(fullPath));
                _player.Play();
            }
            catch (Exception)
            {
                // If opening or playing throws, the count is zeroed so IsPlaying reports false,
                // and no completion event follows.
                _repeatRemaining = 0;
            }
        }

        public void PlayVoiceOnce(string relativePath)
        {
            PlayVoice(relativePath, 1);
        }

        public void Stop()
        {
            if (_disposed) return;

            _repeatRemaining = 0;
            try
            {
                _player.Stop();
            }
            catch { }
        }

        public void SetVolume(int volume)
        {
            if (_disposed) return;

            _volume = Math.Clamp(volume, 0, 100);
            _player.Volume = _volume / 100.0;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            _player.MediaEnded -= OnMediaEnded;
            _player.MediaFailed -= OnMediaFailed;
            _repeatRemaining = 0;

            try
            {
                _player.Close();
            }
            catch { }
        }

        private void OnMediaEnded(object? sender, EventArgs e)
        {
            // Ignores end events that arrive after Stop or Dispose, or for a clip with no repeats
            // left.
            if (_disposed || _repeatRemaining <= 0) return;

            // With times = 3, the first two ends leave 2 and then 1 and replay from the start; the
            // third end reaches 0 and raises PlaybackCompleted once.
            _repeatRemaining--;
            if (_repeatRemaining > 0)
            {
                try
                {
                    _player.Position = TimeSpan.Zero;
                    _player.Play();
                }
                catch (Exception)
                {
                    _repeatRemaining = 0;
                }
                return;
            }

            PlaybackCompleted?.Invoke();
        }

        private void OnMediaFailed(object? sender, ExceptionEventArgs e)
        {
            // A failed clip clears the count without raising PlaybackCompleted.
            _repeatRemaining = 0;
        }

        private static string? ResolveVoicePath(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath)) return null;

            // Both slash styles are converted to the platform separator. The file is then looked
            // for in Data and, failing that, three levels up, as the manifest lookup does.
            var normalized = relativePath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var candidate = Path.Combine(baseDirectory, "Data", normalized);
            if (File.Exists(candidate))
            {
                return candidate;
            }

            var fallback = Path.Combine(baseDirectory, "..", "..", "..", "Data", normalized);
            return File.Exists(fallback) ? Path.GetFullPath(fallback) : null;
        }
    }
}
