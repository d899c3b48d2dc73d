/*
 * Owns one SoundPlayer per sound type and routes play, stop and mute requests to it. The
 * constructor reads file paths from App.ConfigurationService and resolves relative ones against
 * the assembly directory. It also subscribes to SavedConfiguration so that later saves repoint the
 * players, and the finalizer unsubscribes. PlaySound checks the gap and count arguments and maps
 * each PlayingType to the matching SoundPlayer method, turning any exception into a logged false.
 * Muted, TurnOff and TurnOn pass the mute state to every player, and Dispose stops them all.
 */
using NetCoreAudio;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Avalonia.Platform;
using Avalonia;
using System.Timers;

namespace ArmCross.Services.SoundService
{
    public class SoundService : IService, IDisposable
    {
        /// <summary>
        /// Backing field for Muted; it only mirrors the last value set.
        /// </summary>
        private bool muted;
        private List<SoundPlayer> players;
        public bool Muted
        {
            set
            {
                // Players are switched before the flag is stored, so a player in the middle of a
                // mode pauses or resumes at once.
                if (value) TurnOff();
                else TurnOn();
                muted = value;
            }
            get => muted;
        }
        public bool HasReady { get; set; } = false;

        public SoundService()
        {
            // Directory of the running assembly, the base for relative sound paths.
            var execPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            players = new List<SoundPlayer>();
            App.ConfigurationService.SavedConfiguration += ConfigurationService_SavedConfiguration;
            // A non-blank path that does not exist as given is joined to execPath, so a relative
            // path not found from the working directory resolves beside the assembly. A blank or
            // existing path is used unchanged. The same rule repeats for each configured sound
            // below.
            if (!String.IsNullOrWhiteSpace(App.ConfigurationService.Alarm_NewAlarmSoundPath) && !File.Exists(App.ConfigurationService.Alarm_NewAlarmSoundPath))
				players.Add(new SoundPlayer(Path.Combine(execPath, App.ConfigurationService.Alarm_NewAlarmSoundPath), SoundType.AlarmSound));
            else
                players.Add(new SoundPlayer(App.ConfigurationService.Alarm_NewAlarmSoundPath, SoundType.AlarmSound));
            // The disconnect sound has a fixed file beside the assembly and no configuration
            // entry.
            players.Add(new SoundPlayer(Path.Combine(execPath, "Assets/Media/alarm.wav"), SoundType.DisconnectSound));
			if (!String.IsNullOrWhiteSpace(App.ConfigurationService.Alarm_LongProcessingSoundPath) && !File.Exists(App.ConfigurationService.Alarm_LongProcessingSoundPath))
				players.Add(new SoundPlayer(Path.Combine(execPath, App.ConfigurationService.Alarm_LongProcessingSoundPath), SoundType.LongProcessingSound));
            else
				players.Add(new SoundPlayer(App.ConfigurationService.Alarm_LongProcessingSoundPath, SoundType.LongProcessingSound));
			if (!String.IsNullOrWhiteSpace(App.ConfigurationService.Alarm_NewFaultSoundPath) && !File.Exists(App.ConfigurationService.Alarm_NewFaultSoundPath))
				players.Add(new SoundPlayer(Path.Combine(execPath, App.ConfigurationService.Alarm_NewFaultSoundPath), SoundType.FaultSound));
            else
				players.Add(new SoundPlayer(App.ConfigurationService.Alarm_NewFaultSoundPath, SoundType.FaultSound));
			if (!String.IsNullOrWhiteSpace(App.ConfigurationService.Alarm_NewSabotageSoundPath) && !File.Exists(App.ConfigurationService.Alarm_NewSabotageSoundPath))
				players.Add(new SoundPlayer(Path.Combine(execPath, App.ConfigurationService.Alarm_NewSabotageSoundPath), SoundType.SabotageSound));
            else
				players.Add(new SoundPlayer(App.ConfigurationService.Alarm_NewSabotageSoundPath, SoundType.SabotageSound));
			if (!String.IsNullOrWhiteSpace(App.ConfigurationService.Alarm_ArmSoundPath) && !File.Exists(App.ConfigurationService.Alarm_ArmSoundPath))
				players.Add(new SoundPlayer(Path.Combine(execPath, App.ConfigurationService.Alarm_ArmSoundPath), SoundType.ArmSound));
            else
				players.Add(new SoundPlayer(App.ConfigurationService.Alarm_ArmSoundPath, SoundType.ArmSound));
			if (!String.IsNullOrWhiteSpace(App.ConfigurationService.Alarm_DisarmSoundPath) && !File.Exists(App.ConfigurationService.Alarm_DisarmSoundPath))
				players.Add(new SoundPlayer(Path.Combine(execPath, App.ConfigurationService.Alarm_DisarmSoundPath), SoundType.DisarmSound));
            else
				players.Add(new SoundPlayer(App.ConfigurationService.Alarm_DisarmSoundPath, SoundType.DisarmSound));
			if (!String.IsNullOrWhiteSpace(App.ConfigurationService.Alarm_WarningSoundPath) && !File.Exists(App.ConfigurationService.Alarm_WarningSoundPath))
				players.Add(new SoundPlayer(Path.Combine(execPath, App.ConfigurationService.Alarm_WarningSoundPath), SoundType.WarningSound));
            else
				players.Add(new SoundPlayer(App.ConfigurationService.Alarm_WarningSoundPath, SoundType.WarningSound));
			if (!String.IsNullOrWhiteSpace(App.ConfigurationService.Alarm_NotReadySoundPath) && !File.Exists(App.ConfigurationService.Alarm_NotReadySoundPath))
				players.Add(new SoundPlayer(Path.Combine(execPath, App.ConfigurationService.Alarm_NotReadySoundPath), SoundType.NotReady));
            else
				players.Add(new SoundPlayer(App.ConfigurationService.Alarm_NotReadySoundPath, SoundType.NotReady));
			// Nine players exist at this point, one for each type added above.
			HasReady = true;
        }
        public void Stop() => HasReady = false;
        /// <summary>
        /// Re-reads the eight configurable paths after a save and leaves the disconnect player
        /// alone. Paths are assigned as stored, without joining them to the assembly directory. A
        /// player in the middle of a mode picks up the new path on its next play, since Play reads
        /// FilePath each time.
        /// </summary>
        private void ConfigurationService_SavedConfiguration(object sender, string e)
        {
            var alarmPlayer = players.FirstOrDefault(p => p.SoundType == SoundType.AlarmSound);
            if (alarmPlayer != null)
                alarmPlayer.FilePath = App.ConfigurationService.Alarm_NewAlarmSoundPath;
            var longProcessingPlayer = players.FirstOrDefault(p => p.SoundType == SoundType.LongProcessingSound);
            if (longProcessingPlayer != null)
                longProcessingPlayer.FilePath = App.ConfigurationService.Alarm_LongProcessingSoundPath;
			var newFaultPlayer = players.FirstOrDefault(p => p.SoundType == SoundType.FaultSound);
            if (newFaultPlayer != null)
                newFaultPlayer.FilePath = App.ConfigurationService.Alarm_NewFaultSoundPath;
			var sabotagePlayer = players.FirstOrDefault(p => p.SoundType == SoundType.SabotageSound);
            if (sabotagePlayer != null)
                sabotagePlayer.FilePath = App.ConfigurationService.Alarm_NewSabotageSoundPath;
			var armPlayer = players.FirstOrDefault(p => p.SoundType == SoundType.ArmSound);
            if (armPlayer != null)
                armPlayer.FilePath = App.ConfigurationService.Alarm_ArmSoundPath;
			var disarmPlayer = players.FirstOrDefault(p => p.SoundType == SoundType.DisarmSound);
            if (disarmPlayer != null)
                disarmPlayer.FilePath = App.ConfigurationService.Alarm_DisarmSoundPath;
			var warningPlayer = players.FirstOrDefault(p => p.SoundType == SoundType.WarningSound);
            if (warningPlayer != null)
                warningPlayer.FilePath = App.ConfigurationService.Alarm_WarningSoundPath;
			var notReadyPlayer = players.FirstOrDefault(p => p.SoundType == SoundType.NotReady);
            if (notReadyPlayer != null)
                notReadyPlayer.FilePath = App.ConfigurationService.Alarm_NotReadySoundPath;
        }
        
        /// <summary>
        /// Unhooks from the configuration service and marks the service not ready.
        /// </summary>
        ~SoundService()
        {
            App.ConfigurationService.SavedConfiguration -= ConfigurationService_SavedConfiguration;
            HasReady = false;
        }
        public void TurnOff()
        {
            // Each player keeps its HasPlayed state, so a later TurnOn restarts whatever was
            // running.
            foreach(var p in players)
            {
                p.TurnOff();
            }
        }
        public void TurnOn()
        {
            foreach(var p in players)
            {
                p.TurnOn();
            }
        }
        /// <summary>
        /// Returns false when an argument is rejected, an exception occurs, or the player is
        /// already running a mode. Returns true when a mode starts or no player matches the type.
        /// </summary>
        public bool PlaySound(SoundType type, PlayingType playType, uint gap = 0, uint count = 0)
        {
            try
            {
                // The catch below handles these throws, so callers see a logged false, not an
                // exception.
                if (playType == PlayingType.RepeatSeveralTimes && count == 0)
                {
                    throw  new SoundServiceException($"Repeat play cannot take count as {count}");
                }
                if(playType == PlayingType.RepeatWithGap && gap == 0)
                {
                    throw new SoundServiceException($"Gap play cannot accept a gap of {gap}");
                }
                SoundPlayer player = this.players.FirstOrDefault(it => it.SoundType == type);
                if(player != null)
                {
                    if (playType == PlayingType.Once)
                    {
                        return player.PlayOnce();
                    }
                    else if (playType == PlayingType.RepeatContinuously)
                    {
                        return player.PlayRepeat();
                    }
                    else if (playType == PlayingType.RepeatSeveralTimes)
                    {
                        // count and gap arrive as uint and are cast to int; PlayRepeatGap reads
                        // gap as seconds.
                        return player.PlayRepeatCounter((int)count);
                    }
                    else if (playType == PlayingType.RepeatWithGap)
                    {
                        return player.PlayRepeatGap((int)gap);
                    }
                }
                // Also reached when no player has this type or no branch matches playType.
                return true;
            }
            catch(Exception ex)
            {
                App.LogService.Print(ex.ToString());
                return false;
            }
        }
        public void StopSound(SoundType type)
        {
            // Expects a player for the type; the constructor registers one for each of the nine
            // types it adds.
            SoundPlayer player = this.players.FirstOrDefault(it => it.SoundType == type);
            player.Stop();
        }
        /// <summary>
        /// Stops each player, which clears its handlers and HasPlayed; the configuration
        /// subscription is released only in the finalizer.
        /// </summary>
        public void Dispose()
        {
            if (players != null)
            {
                if (players.Count > 0)
                {
                    for (var i = 0; i < players.Count; i++)
                        players[i].Stop();
                }
            }
        }

    }
}
