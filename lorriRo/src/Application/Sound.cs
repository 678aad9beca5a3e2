/*
 * Wraps a sound file with a caller-supplied duration and tracks whether it is playing by comparing
 * Environment.TickCount with the last play time. Play goes through Platform.PlaySound using the
 * file name. A missing file or any exception from Play turns playback off for this instance.
 */
using System;
using System.IO;

namespace lorriRo.Application
{
    public class Sound
    {
        private string _filename;
        private SoundPlayer _player;
        private int _durationMsec;
        private int _lastPlayTime;

        public int DurationMsec { get { return _durationMsec; } }
        public bool IsPlaying { get { return TimeElapsedMsec >= 0; } }
        /// <summary>
        /// Returns -1 outside the play window. With a duration of 1500, a sound started 400 ms ago
        /// gives 400, one started 1600 ms ago gives -1, and a negative difference also gives -1.
        /// </summary>
        public int TimeElapsedMsec { get { int elapsed = Environment.TickCount - _lastPlayTime; return ( elapsed >= _durationMsec || elapsed < 0 ) ? -1 : elapsed; } }

        public Sound( string fileName, int msecDuration )
        {
            _filename = Constants.SoundsDir + fileName;
            _durationMsec = msecDuration;
            // The elapsed time starts equal to the duration, so TimeElapsedMsec is -1.
            _lastPlayTime = Environment.TickCount - msecDuration; // ensures IsPlaying returns false initially
            
            try
            {
                // A missing file disables playback instead of throwing.
                if ( _filename == null || ! System.IO.File.Exists( _filename ) )
                {
                    _isSafeToPlaySound = false;
                    return;
                }
                _player = new SoundPlayer( _filename );
            }
            catch ( Exception )
            {
                _isSafeToPlaySound = false;
            }
        }
        
        public void Stop()
        {
            try
            {
                if ( _isSafeToPlaySound )
                {
                    _player.Stop();
                }
            }
            catch ( Exception ex )
            {
                Log.Error( "Exception on Sound.Stop(): {0}", ex );
            }
        }
        
        private bool _isSafeToPlaySound = true;
        
        public void Play()
        {
            try
            {
                if ( _isSafeToPlaySound )
                {
                    Platform.Instance.PlaySound( _filename );
                    _lastPlayTime = Environment.TickCount;
                }
            }
            catch ( Exception )
            {
                _isSafeToPlaySound = false;
            }
        }        
    }
}
