/*
 * Plays spoken alert callouts, each a fixed sequence of clips, through one shared queue. The
 * static constructor loads the clip files and builds one SoundSequence per SoundID. PlaySound
 * queues a sequence unless it is already queued, and _PlayNextSound, run again on every Update,
 * plays the head, steps through its clips and dequeues it when it ends. Each sequence has a
 * minimum repeat interval: a request arriving under 2 s before that interval ends is deferred to
 * the back of the queue, and an earlier one is dropped. ResetSound clears a callout's last-play
 * time and marks queued copies as aborted, so they are skipped when they reach the head.
 */
using System;
using System.Collections.Generic;

namespace lorriRo.Alerting
{
    public class AlertSounds
    {
        /// <summary>
        /// Order matters: PlaySound refuses every ID below FiveHundred while the terrain alert is
        /// inhibited, and arrays indexed by ID are sized from NewAlertInfo.
        /// </summary>
        public enum SoundID
        {
            None,
            CautionTerrain,
            TerrainTerrain,
            CautionSinkRate,
            WarningSinkRate,
            CautionPullUp,
            WarningPullUp,
            CriticalPullUp,
            TakeoffDontSink,
            TakeOffTooLow,
            LandingTooLow,
            FiveHundred,
            NewAlert,
            NewAlertInfo
        }

        /// <summary>
        /// Each member name becomes a clip file name, e.g. SinkRate loads
        /// AudioCallouts/SinkRate.wav; only members passed to _AddAudioClip can appear in a
        /// sequence.
        /// </summary>
        public enum AudioID
        {
            None,
            CautionTerrain,
            Terrain,
            SinkRate,
            PullUp,
            PullUpPullUp,
            DontSink,
            TooLow,
            FiveHundred,
            NewAlert,
            NewAlertInfo
        }

        public static readonly AlertSounds Instance = new AlertSounds();

        public readonly object Lock = new object();

        /// <summary>
        /// One shared SoundSequence per SoundID; because the same instance is queued every time,
        /// its playback position belongs to that ID.
        /// </summary>
        private static Dictionary<int, SoundSequence> s_SoundTable;
        private static readonly Dictionary<int, lorriRo.Application.Sound> s_AudioClipRegistry;

        /// <summary>
        /// Last start time per SoundID; zero means the next request plays without waiting for the
        /// repeat interval.
        /// </summary>
        private Time[] _lastPlayTimes = new Time[(int)AlertSounds.SoundID.NewAlertInfo + 1];

        private static readonly string s_AudioClipFolder = "AudioCallouts/";
        public readonly Queue<SoundSequence> SoundQueue = new Queue<SoundSequence>();
        public SoundSequence CurrentSound;

        /// <summary>
        /// IDs whose queued sequence is skipped when it reaches the head; an entry is removed when
        /// skipped, when the ID is requested again or when the queue empties.
        /// </summary>
        List<SoundID> _abortedSounds = new List<SoundID>();

        static AlertSounds()
        {
            s_AudioClipRegistry = new Dictionary<int, lorriRo.Application.Sound>(7);

            // Clips must be registered before the sequences below, which look them up by AudioID;
            // the second argument is the clip length in milliseconds.
            _AddAudioClip(AudioID.CautionTerrain, 1200);
            _AddAudioClip(AudioID.Terrain, 600);
            _AddAudioClip(AudioID.SinkRate, 1200);
            _AddAudioClip(AudioID.PullUp, 800);
            _AddAudioClip(AudioID.DontSink, 1200);
            _AddAudioClip(AudioID.TooLow, 1000);
            _AddAudioClip(AudioID.FiveHundred, 1400);
            _AddAudioClip(AudioID.NewAlert, 1000);
            _AddAudioClip(AudioID.NewAlertInfo, 1000);

            s_SoundTable = new Dictionary<int, SoundSequence>(12);

            // The first argument is the minimum repeat interval in seconds; e.g. WarningPullUp
            // plays Terrain, Terrain, PullUp for 600 + 600 + 800 = 2000 ms, at most once every 7 s
            // unless reset.
            _AddSoundSequence(60, SoundID.CautionTerrain, AudioID.CautionTerrain);
            _AddSoundSequence(10, SoundID.TerrainTerrain, AudioID.Terrain, AudioID.Terrain);
            _AddSoundSequence(10, SoundID.CautionSinkRate, AudioID.CautionTerrain, AudioID.SinkRate);
            _AddSoundSequence(7, SoundID.WarningSinkRate, AudioID.Terrain, AudioID.Terrain, AudioID.SinkRate);
            _AddSoundSequence(7, SoundID.CautionPullUp, AudioID.CautionTerrain, AudioID.PullUp);
            _AddSoundSequence(7, SoundID.WarningPullUp, AudioID.Terrain, AudioID.Terrain, AudioID.PullUp);
            _AddSoundSequence(5, SoundID.CriticalPullUp, AudioID.Terrain, AudioID.Terrain, AudioID.PullUp, AudioID.PullUp);
            _AddSoundSequence(10, SoundID.TakeoffDontSink, AudioID.DontSink, AudioID.DontSink);
            _AddSoundSequence(10, SoundID.LandingTooLow, AudioID.TooLow, AudioID.TooLow);
            _AddSoundSequence(10, SoundID.TakeOffTooLow, AudioID.TooLow, AudioID.TooLow);
            _AddSoundSequence(15, SoundID.FiveHundred, AudioID.FiveHundred);
            _AddSoundSequence(2, SoundID.NewAlert, AudioID.NewAlert);
            _AddSoundSequence(2, SoundID.NewAlertInfo, AudioID.NewAlertInfo);
        }

        private static void _AddAudioClip(AlertSounds.AudioID id, int durationMsec)
        {
            var sound = new lorriRo.Application.Sound(s_AudioClipFolder + id.ToString() + ".wav", durationMsec);
            s_AudioClipRegistry.Add((int)id, sound);
        }

        private static void _AddSoundSequence(int minRepeatIntervalSec, SoundID id, params AudioID[] ids)
        {
            var sequence = new lorriRo.Application.Sound[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                var audio = s_AudioClipRegistry[(int)ids[i]];
                sequence[i] = audio;
            }

            var sound = new SoundSequence(id, minRepeatIntervalSec, sequence);
            // Dictionary.Add throws on a repeated key, so each SoundID can be registered only
            // once.
            s_SoundTable.Add((int)id, sound);
        }

        public class SoundSequence
        {
            public readonly SoundID ID;
            public readonly lorriRo.Application.Sound[] Sequence;
            public readonly Time Duration;
            public Time MinRepeatInterval;

            private lorriRo.Application.Sound _currentSound;
            private int _currentIndex = -1;
            public bool IsPlaying { get { return _currentSound != null; } }

            /// <summary>
            /// Duration is the sum of the clip lengths; playback timing comes from each clip's
            /// IsPlaying, not from this sum.
            /// </summary>
            public SoundSequence(SoundID id, int minRepeatIntervalSeconds, lorriRo.Application.Sound[] sequence)
            {
                ID = id;
                Sequence = sequence;
                MinRepeatInterval = Time.FromSeconds(minRepeatIntervalSeconds);

                int msec = 0;
                foreach (var snd in sequence)
                {
                    msec += snd.DurationMsec;
                }

                Duration = Time.FromMilliseconds(msec);
            }

            public override string ToString()
            {
                return "Sound[" + ID.ToString() + " = " + Duration.ToString() + ", Cnt=" + Sequence.Length.ToString() + "]";
            }

            /// <summary>
            /// Restarts from the first clip even if the sequence was midway.
            /// </summary>
            public bool Play()
            {
                _currentIndex = 0;
                return _PlayCurrentSound();
            }

            /// <summary>
            /// Returns true while a clip is still playing or the next clip was started, and false
            /// once the last clip has finished, which tells the queue to dequeue the sequence.
            /// </summary>
            public bool Update()
            {
                if (_currentSound == null) { return false; }

                if (_currentSound.IsPlaying)
                {
                    return true;
                }

                _currentIndex++;
                return _PlayCurrentSound();
            }

            private bool _PlayCurrentSound()
            {
                // Running past the last clip resets the index to -1 and clears the current clip,
                // which makes IsPlaying false.
                if (_currentIndex >= Sequence.Length || _currentIndex < 0)
                {
                    _currentIndex = -1;
                    _currentSound = null;
                    return false;
                }

                _currentSound = Sequence[_currentIndex];
                _currentSound.Play();
                return true;
            }
        }

        /// <summary>
        /// Counts queued sequences, so a deferred callout still waiting out its interval also
        /// counts as playing.
        /// </summary>
        public bool IsSoundPlaying()
        {
            return (SoundQueue.Count > 0);
        }

        /// <summary>
        /// Called on each AlertManager timer tick; it advances the current sequence and starts the
        /// next queued one when that ends.
        /// </summary>
        public bool Update()
        {
            return _PlayNextSound();
        }

        public static event Action<SoundID> SoundCompleted;
        int _terrainAlertsLogged = 0;

        /// <summary>
        /// A sequence already playing is not stopped; only queued copies not yet started are
        /// skipped. The new-alert chimes are excluded so their spacing survives the resets made on
        /// every form paint.
        /// </summary>
        public void ResetSound(SoundID id)
        {
            if (id == SoundID.NewAlert || id == SoundID.NewAlertInfo) { return; }
            _lastPlayTimes[(int)id] = Time.Zero;

            if (SoundQueue.Count > 0)
            {
                foreach (var sound in SoundQueue)
                {
                    if(sound.ID == id)
                    {
                        if (!_abortedSounds.Contains(id)) {
                            _abortedSounds.Add(id);
                        }
                    }
                }
            }            
        }

        public bool PlaySound(SoundID id)
        {
            if(id == SoundID.None) { return false; }

            if (lorriRo.Application.BurninTester.ExecutingBurninTest) { return false; }

            // While the terrain alert is inhibited, every terrain, takeoff and landing callout is
            // refused, leaving only FiveHundred and the new-alert chimes.
            if(TerrainAlert.Updater.Instance.AlertInstance.IsInhibited && id < SoundID.FiveHundred)
            {
                return false;
            }

            // One entry per ID: a request for an ID already queued, whether playing or waiting, is
            // ignored.
            foreach (var sseq in SoundQueue)
            {
                if (sseq.ID == id)
                {
                    return false;
                }
            }

            var snd = s_SoundTable[(int)id];
            
            SoundQueue.Enqueue(snd);

            // A fresh request cancels an earlier abort so the queued copy will play.
            if(_abortedSounds.Contains(id))
            {
                _abortedSounds.Remove(id);
            }

            return _PlayNextSound();
        }

        private bool _PlayNextSound()
        {
            if (SoundQueue.Count == 0) { return false; }
            // Count - 1 limits how many deferrals or skips one call may make, so rotating deferred
            // sounds cannot loop without end.
            return _PlayNextSound(SoundQueue.Count - 1);
        }

        private bool _PlayNextSound(int maxQueueItemsToCheck)
        {
            bool result = true;

            Lock.Execute("AlertSounds._PlayNextSound", () =>
            {
                // While set, CurrentSound is always the queue head, so finishing it dequeues the
                // head.
                if (CurrentSound != null)
                {
                    if (CurrentSound.IsPlaying)
                    {
                        if (CurrentSound.Update())
                        {
                            result = true;
                            return;
                        }
                        else if (SoundCompleted != null)
                        {
                            SoundCompleted(CurrentSound.ID);
                        }
                    }

                    // Also reached when the head was never started, as with an aborted head left
                    // as CurrentSound by the skip below.
                    SoundQueue.Dequeue();
                    CurrentSound = null;
                }

                // Once the check budget is spent, the remaining sounds wait for the next Update.
                if (maxQueueItemsToCheck < 0)
                {
                    result = false;
                    return;
                }

                if (SoundQueue.Count == 0)
                {
                    // An empty queue leaves nothing to abort, so leftover abort marks are cleared.
                    _abortedSounds.Clear();
                    CurrentSound = null;
                    result = false;
                    return;
                }

                CurrentSound = SoundQueue.Peek();

                // The aborted head stays as CurrentSound without playing; the recursive call finds
                // it not playing and dequeues it.
                if (_abortedSounds.Contains(CurrentSound.ID))
                {
                    _abortedSounds.Remove(CurrentSound.ID);
                    result = _PlayNextSound(maxQueueItemsToCheck - 1);
                    return;
                }

                Time lastPlayTime, elapsedTime, remainingInterval;

                if (CurrentSound.MinRepeatInterval.Milliseconds > 0)
                {
                    lastPlayTime = _lastPlayTimes[(int)CurrentSound.ID];
                    if (lastPlayTime.Milliseconds > 0) // if zero, then it skips to play 1st sound immediately.
                    {
                        elapsedTime = Time.ApplicationTime - lastPlayTime;
                        remainingInterval = CurrentSound.MinRepeatInterval - elapsedTime;
                        // Example: NewAlert has a 2 s interval, so when it played at 10 s and is
                        // requested at 11 s, 1000 ms remain and it is deferred. CautionTerrain has
                        // 60 s, so when requested 30 s after playing, 30000 ms remain and it is
                        // dropped.
                        if (remainingInterval.Milliseconds > 0)
                        {
                            if (remainingInterval.Milliseconds < 2000)
                            {
                                // Sound within the last 2 seconds - skip current sound and prepare next.
                                if (maxQueueItemsToCheck > 0)
                                {
                                    // Rotating to the tail lets the sounds behind it play; when
                                    // maxQueueItemsToCheck is 0 it stays at the head and the
                                    // recursive call returns false, so it is retried on the next
                                    // Update.
                                    SoundQueue.Dequeue();
                                    SoundQueue.Enqueue(CurrentSound);
                                }
                                CurrentSound = null;
                                result = _PlayNextSound(maxQueueItemsToCheck - 1);
                                return;
                            }
                            else
                            {
                                // Drop sound.
                                SoundQueue.Dequeue();
                                CurrentSound = null;
                                result = _PlayNextSound(maxQueueItemsToCheck - 1);
                                return;
                            }
                        }
                    }
                }

                // Caps logging at the first 40 sounds started, of any kind.
                if (_terrainAlertsLogged < 40)
                {
                    _terrainAlertsLogged++;
                    Log.Info("AlertSounds.PlayNextSound() executing: {0}", CurrentSound.ID);
                }
                
                CurrentSound.Play();
                // The repeat interval is measured from this start time, not from when the sequence
                // ends.
                _lastPlayTimes[(int)CurrentSound.ID] = Time.ApplicationTime;
                result = true;
                return;
            }, 300);
            
            return result;
        }
    }
}
