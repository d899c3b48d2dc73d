/*
 * Plays one sound file in several repeat modes, tracking with HasPlayed whether a mode is running
 * and with on whether output is allowed. Each public Play* method builds a replayHandler that runs
 * when playback finishes and either plays again, stops, or starts a gap timer; replays are queued
 * through App.ShellService.AddAction. On Windows the handler is attached once to a long-lived
 * Player and playback starts on a new thread. Elsewhere each playback creates a new Player and
 * attaches the handler to it. Stop detaches handlers and clears HasPlayed so a new mode can start.
 */
using NetCoreAudio;
using System;
using System.Timers;
using System.Threading;
using System.Runtime.InteropServices;

namespace ArmCross.Services.SoundService
{
    public class SoundPlayer
    {
        /// <summary>
        /// Set while a mode is active; every Play* method returns false without playing until Stop
        /// or the end of a PlayOnce clears it.
        /// </summary>
        private bool HasPlayed = false;
        /// <summary>
        /// When false, both Play overloads do nothing.
        /// </summary>
        private bool on = true;
        public string FilePath { get; set; }
        public SoundType SoundType { get; }
        private Player Player { get; set; }
        private System.EventHandler? replayHandler;
        private ElapsedEventHandler? timerHandler;
        private System.Timers.Timer? timer;

        public SoundPlayer(string path, SoundType type)
        {
            FilePath = path;
            Player = new NetCoreAudio.Player();
            SoundType = type;
        }
        public void Stop()
        {
            // Handlers are removed from the Player currently held; on non-Windows each replay
            // swaps in a new Player, so that is the one that can still fire.
            if (replayHandler != null)
                Player.PlaybackFinished -= replayHandler;
            if (timerHandler != null)
                timer.Elapsed -= timerHandler;
            Player.Stop();
            HasPlayed = false;
        }
        public void TurnOff()
        {
            // HasPlayed stays set, so TurnOn knows a mode was running and restarts it.
            on = false;
            Player.Stop();
        }
        public void TurnOn()
        {
            on = true;
            // Resumes with the last mode's handler: on Windows it is still attached to Player,
            // elsewhere it is passed to the new Player.
            if (HasPlayed)
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    Play();
                else Play(this.replayHandler);
            }
        }
        public bool PlayOnce()
        {
            if (!HasPlayed)
            {
                replayHandler = new System.EventHandler((obj, args) =>
                {
                    // Clearing HasPlayed after the single playback lets the next PlayOnce or any
                    // other mode start.
                    HasPlayed = false;
                    Player.PlaybackFinished -= replayHandler;
                });
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    Player.PlaybackFinished += replayHandler;
                    Play();
                }
                else
	                Play(replayHandler);
                return true;
            }
            return false;
        }

        public bool PlayRepeat()
        {
            if (!HasPlayed)
            {
                replayHandler = new System.EventHandler((obj, args) =>
                {
                    App.ShellService.AddAction(() =>
                        {
                           if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                            Play();
                           else Play(replayHandler);
                    });
                });
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    Player.PlaybackFinished += replayHandler;
                    Play();
                }
                else Play(replayHandler);
                return true;
            }
            return false;
        }
        public bool PlayRepeatGap(int seconds)
        {
            if (!HasPlayed)
            {
                // The timer interval is in milliseconds, so a gap of 5 seconds gives 5000.
                timer = new System.Timers.Timer(seconds * 1000);
                timerHandler = new ElapsedEventHandler((obj, args) =>
                {
                    try
                    {
                        App.ShellService.AddAction(() =>
                        {
                            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                                Play();
                            else Play(replayHandler);
                        });
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                    }
                });
                timer.Elapsed += timerHandler;
                // The gap counts from the end of playback: finishing starts the timer, and its
                // Elapsed handler queues the next play.
                replayHandler = new System.EventHandler((obj, args) =>
                {
                    timer.Start();
                });
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    Player.PlaybackFinished += replayHandler;
                    Play();
                }
                else Play(replayHandler);
                return true;
            }
            return false;
        }
        public bool PlayRepeatCounter(int quantity)
        {
            // Captured by the handler, so each call keeps its own count of finished playbacks.
            int counter = 0;
            if (!HasPlayed)
            {
                replayHandler = new System.EventHandler((obj, args) =>
                {
                    counter++;
                    // With quantity 3, the first two finishes raise counter to 1 and 2 and each
                    // queues a replay. The third reaches 3 and calls Stop, so the file plays three
                    // times.
                    if (counter < quantity)
                    {
                        App.ShellService.AddAction(() =>
                        {
                            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                                Play();
                            else Play(replayHandler);
                        });
                    }
                    else Stop();
                });
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    Player.PlaybackFinished += replayHandler;
                    Play();
                }
                else Play(replayHandler);
                return true;
            }
            return false;
        }

        private void Play(EventHandler? finished = null)
        {
            if (on)
            {
                // A fresh Player per call means handlers from earlier playbacks are not carried
                // over; only finished is attached.
                Player = new NetCoreAudio.Player();
                if (finished != null)
                    Player.PlaybackFinished += finished;
                Player.Play(FilePath);
                HasPlayed = true;
            }
        }
        private void Play()
        {
            if (on)
            {
                // Runs Player.Play off the calling thread and reuses the Player that the Windows
                // handler is attached to.
                var playThread = new Thread(() => {
                    Player.Play(FilePath);
                });
                playThread.Start();
                HasPlayed = true;
            }
        }
    }
}
