// Stand-in for the NetCoreAudio package (not served here): plays a sound file by running aplay (Debian's alsa-utils).
// aplay fails at once when it cannot open the sound device: Play waits up to 100 ms for that and then throws
// with aplay's message, which SoundService catches and logs. PlaybackFinished is raised when aplay ends by itself, not after Stop.
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace NetCoreAudio
{
    public class Player
    {
        private Process process;

        public event EventHandler PlaybackFinished;

        /// <summary>
        /// Unlike NetCoreAudio, whose Play returns a Task, this Play returns void.
        /// </summary>
        public void Play(string fileName)
        {
            Stop();
            Process started = Process.Start(new ProcessStartInfo("aplay", new[] { "-q", fileName }) { RedirectStandardError = true });
            if (started.WaitForExit(100) && started.ExitCode != 0)
                throw new InvalidOperationException($"aplay {fileName}: {started.StandardError.ReadToEnd().Trim()}");
            process = started;
            Task.Run(() =>
            {
                started.WaitForExit();
                if (process != started)
                    return;
                process = null;
                PlaybackFinished?.Invoke(this, EventArgs.Empty);
            });
        }

        public void Stop()
        {
            process?.Kill();
            process = null;
        }
    }
}
