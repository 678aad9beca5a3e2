using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Serialization;



namespace lorriRo
{
	/// <summary>
	/// Represents a lenghth of time, measured in milliseconds
	/// </summary>
	public struct Time
	{
		public class RelativeTime
		{
			public const int MaxMinutesAhead = 999999999;
			public const int MaxMinutesThreshold = MaxMinutesAhead - 999999;
			public readonly string Name;
			private System.Action<int> _RaiseQueryMinutesChanged;
			private static readonly object s_tempLock = new object();

			public RelativeTime( string name, Action<int> raiseMinutesChanged, params RelativeTime[] otherTimes )
			{
				this.Name = name;
				this._RaiseQueryMinutesChanged = raiseMinutesChanged;
				foreach( var other in otherTimes ) {
					if( other != null && other != this ) {
						if( !other._otherTimes.Contains( this ) )
							other._otherTimes.Add( this );
						if( !this._otherTimes.Contains( other ) )
							this._otherTimes.Add( other );
					}
				}
			}

			public override string ToString()
			{
				return $"RelTime[{Name}]: {TimeStampUTC} + {QueryMinutesAhead} {QueryTimeUTC.ToShortTimeString()}/{QueryTimeUTC.ToLocalTime().ToShortTimeString()}, ";
			}

			private List<RelativeTime> _otherTimes = new List<RelativeTime>();
			private static readonly object s_lock = new object();
			public object Lock => s_lock;

			/// <summary>
			/// Store the thread that locked so that same thread can still change query time!
			/// </summary>
			private static (string reason, Thread thread, DateTime origTimeUTC) s_tempLockInfo;
			private static Time s_tempLockExpiration;
			public bool IsTempLocked
			{
				get
				{
					if( s_tempLockExpiration.Milliseconds == 0 )
						return false;
					if( Time.ApplicationTime > s_tempLockExpiration ) {
						s_tempLockExpiration.Milliseconds = 0;
						Log.CodingError( "Time.RelativeTime.SetTempQueryTimeUTC - locked expired: {0}", s_tempLockInfo.reason);
						return false;
					}
					return Thread.CurrentThread != s_tempLockInfo.thread;
				}
			}
			public bool CanSetTimeNow => !IsTempLocked;

			public bool SetTempQueryTimeUTC( string reason, DateTime queryTimeUTC, int expireMsec = 1000 )
			{
				var expiration = Time.ApplicationTime + Time.FromMilliseconds(expireMsec);
				while(true) {
					if( _SetTempQueryTimeUTC( reason, queryTimeUTC, expireMsec ) )
						return true;
					if( Time.ApplicationTime > expiration ) {
						Log.CodingError( "SetTempQueryTimeUTC() - timed out: {0} vs {1}", reason, s_tempLockInfo.reason );
						return false;
					}
					Utilities.ThreadSleep( 5 );
				}
			}
			private bool _SetTempQueryTimeUTC( string reason, DateTime queryTimeUTC, int expireMsec = 1000 )
			{
				var thread = Thread.CurrentThread;
				lock( s_tempLock ) {
					// Lock prevents SetQueryTimeUTC() from making time changes..
					if( s_tempLockExpiration.Milliseconds > 0 && s_tempLockInfo.thread != thread ) {
						if( Time.ApplicationTime < s_tempLockExpiration )
							return false;
						Log.CodingError( "Time.RelativeTime.SetTempQueryTimeUTC - locked expired: {0}", s_tempLockInfo.reason );
					}
					s_tempLockInfo = (reason, thread, QueryTimeUTC);
					s_tempLockExpiration = Time.ApplicationTime + Time.FromMilliseconds(expireMsec);
				}
				this.IsTempQueryTime = true;
				SetQueryTimeUTC( "RelTime.SetTempTime", queryTimeUTC );
				return true;
			}
			public bool ClearTempQueryTimeUTC( string reason )
			{
				lock( s_lock ) {
					if( s_tempLockInfo.reason == reason ) {
						s_tempLockExpiration.Milliseconds = 0;
						SetQueryTimeUTC( "ClearTempTime", s_tempLockInfo.origTimeUTC );
						this.IsTempQueryTime = false;
						return true;
					}
					Log.CodingError( "Time.RelativeTime.ClearTempQueryTimeUTC - wrong lock: {0} vs {1}", reason, s_tempLockInfo.reason );
					return false;
				}
			}

			private Time _queryTimeAhead;
			public Time QueryTimeAhead => _queryTimeAhead;

			private int _queryHoursAhead;
			public int QueryHoursAhead => _queryHoursAhead;
			public void SetQueryHoursAhead( string reason, int value )
				=> _SetMinutesAhead( value * 60, "_DEFAULT_" );

			private double _queryHoursAheadD;
			public double QueryHoursAheadD => _queryHoursAheadD;
			public void SetQueryHoursAheadD( string reason, double value )
				=> _SetMinutesAhead( (int)Math.Round( value * 60d), "_DEFAULT_" );

			private int _queryMinutesAhead;
			public int QueryMinutesAhead => _queryMinutesAhead;
			public void SetQueryMinutesAhead( string reason, int value )
				=> _SetMinutesAhead( value, "_DEFAULT_" );

			private DateTime _timeStampUTC;
			private DateTime _lastSetQueryTime;
			private DateTime _lastSetQueryTimeResult;
			public DateTime TimeStampUTC => _timeStampUTC;
			public void SetTimeStampUTC( string reason, DateTime timeStampUTC )
			{
				if( _timeStampUTC == timeStampUTC ) {
					return;
				}
				lock( s_lock ) {
					DateTime currentQueryUTC = this.QueryTimeUTC;
					_timeStampUTC = timeStampUTC;
					_lastSetQueryTime = DateTime.MinValue;	// force an SQT in case same query-diff on different time-stamp
					SetQueryTimeUTC( "SetTimeStamp-RestoreQueryTime", currentQueryUTC );
				}
			}

			private DateTime _queryTimeUTC = Utilities.RoundDateTimeTo15Min("Default.RelTime._queryTimeUTC", DateTime.UtcNow);
			private Time _isSettingMinutesAheadExpiration = Time.Zero;
			private bool _isSettingMinutesAheadNow => Time.ApplicationTime < _isSettingMinutesAheadExpiration;

			public bool IsTempQueryTime { get; private set; }

			public DateTime QueryTimeUTC => _queryTimeUTC;
			public void SetQueryTimeUTC( string reason, DateTime utc )
			{
				if( utc == _lastSetQueryTime && _queryTimeUTC == _lastSetQueryTimeResult ) {
					return;
				}
				var newQueryTimeUTC = Utilities.NoRoundDateTimeTo15Min( "RelTime.SetQueryTimeUTC", utc );
				lock( s_lock ) {
					if( TimeStampUTC.Ticks > 0 ) {
						int queryMinutesAhead = (int)Math.Round( ( newQueryTimeUTC - TimeStampUTC ).TotalMinutes );
						_SetMinutesAhead( queryMinutesAhead, "_DEFAULT_" );
					}
				}
			}

			public Time GetTimeOffsetFromUTC( DateTime timeUTC )
				=> Time.FromMinutes( (timeUTC - TimeStampUTC).TotalMinutes );

			public int GetMinutesOffsetFromUTC( DateTime timeUTC )
				=> (int)Math.Round( (timeUTC - TimeStampUTC).TotalMinutes );

			private bool _SetMinutesAhead( int minutesAhead, string reason = "_DEFAULT_" )
			{
				var timeout = Time.ApplicationTime + Time.FromMilliseconds(1000);
				lock( s_lock ) {
					while( true ) {
						if( _2SetMinutesAhead( minutesAhead ) )
							return true;
						if( Time.ApplicationTime > timeout ) {
							Log.CodingError( "Time.RelativeTime.SetMinutesAhead() - locked out: {0} vs {1}", reason, s_tempLockInfo.reason );
							return false;
						}
						Utilities.ThreadSleep( 5 );
					}
				}
			}
			private bool _2SetMinutesAhead( int minutesAhead )
			{
				if( IsTempLocked )
					return false;

				try {
					_isSettingMinutesAheadExpiration = Time.ApplicationTime + Time.FromMilliseconds( 1200);
					if( minutesAhead < -2880 ) {
						minutesAhead = -2880;
					}
					double hoursAheadD = ( (double)minutesAhead ) * ( 1d / 60d );
					int hoursAhead = (int)Math.Round( hoursAheadD);
					var newQueryTimeUTC = TimeStampUTC.AddMinutes( minutesAhead );
					 
					_queryMinutesAhead = minutesAhead;
					_queryHoursAhead = hoursAhead;
					_queryHoursAheadD = hoursAheadD;
					_queryTimeAhead = Time.FromMinutes( minutesAhead );
					_queryTimeUTC = newQueryTimeUTC;

					this._RaiseQueryMinutesChanged?.Invoke(minutesAhead);

					if ( !( this.IsTempQueryTime ) ) {
						foreach( var other in this._otherTimes) {
							if( other.IsTempQueryTime ) {
								Log.CodingError( "Time.Rel.Set() - Other Timer is in Temp Mode: {0}, {1}", this, other );
							}
							else
								other._SetQueryTimeUTC( this, newQueryTimeUTC );
						}
					}

					return true;
				}
				finally {
					_isSettingMinutesAheadExpiration.Milliseconds = 0;
				}
			}

			private void _SetQueryTimeUTC( RelativeTime source, DateTime queryTimeUTC )
			{
				if( _isSettingMinutesAheadNow) {
					// nothing to do..
				}
				else
					this.SetQueryTimeUTC( "RelTime.SetQueryTimeUTC", queryTimeUTC );
			}
		}

		

		public static readonly DateTime StartupDateTime;
		public static readonly DateTime StartupDateTimeUtc;

		static Time()
		{
			ApplicationTime = Time.Zero;
			StartupDateTime = GetNativeTimeNow();
			StartupDateTimeUtc = GetNativeUtcNow();
			_UpdateTimeStamps();
		}

		/// <summary>
		/// Time elapsed since application startup.
		/// Updated by UpdateApplicationTime().
		/// </summary>
		public static Time ApplicationTime = Time.Zero;

		/// <summary>
		/// Read Only value representing the Current Time (on the local Simulator Machine)
		/// Automatically updated each tick by the Environment Object.
		/// </summary>
		public static DateTime Now;

		/// <summary>
		/// Read Only value used to update Now and UtcNow only when integer tickecounts have changed
		/// Automatically updated each tick by the Environment Object.
		/// </summary>
		public static int EnviromentTicks;

		/// <summary>
		/// Read Only value representing the same moment in time as Now but 
		/// automatically adjusted to DateTime.UtcNow from time to time.
		/// </summary>
		public static DateTime UtcNow;

		public static CoarseDate CoarseUtcNow;

		/// <summary>
		/// A pseudo minute counter (ticks every 65.536 sec)
		/// </summary>
		public static int MinutesSinceStartup;

		private static TimeSpan s_UtcOffset = TimeSpan.FromSeconds(0);
		private static int s_utcOffsetSecondsAbs2 = 0;

		public static bool IsStartupComplete = false;

		static bool _hasLoggedTimeZoneInfo = false;

		private static DateTime _lastLocalUtcNow;

		public static Time GetUpdatedAppTime()
		{
			Time.UpdateApplicationTime();
			return Time.ApplicationTime;
		}

		/// <summary>
		/// Returns the integer number of hours difference between this machine's UTC time and it's Local Time
		/// </summary>
		/// <returns></returns>
		public static int GetUtcHrOffset()
		{
			return (int)Math.Round((Time.Now - Time.UtcNow).TotalHours );
		}

		public static bool IsMaxTimeUpdateIntervalEnabled = true;

		/// <summary>
		/// Updates the value of both .Now and .UtcNow 
		/// using System.DateTime.Now and System.DateTime.UtcNow.
		/// </summary>
		public static void UpdateApplicationTime()
		{
			if( !_hasLoggedTimeZoneInfo && Time.ApplicationTime.Milliseconds > 2000 ) {
				_hasLoggedTimeZoneInfo = true;

				DateTime timeNow = GetNativeTimeNow();
				DateTime utcNow = GetNativeUtcNow();
				DateTime calcedUtc3 = timeNow.ToUniversalTime();
				TimeSpan diff = timeNow - utcNow;
				Log.Info("TOD: DL={0}, Diff={1}, Now={2}, Utc={3}, CalcUtc={4}", timeNow.IsDaylightSavingTime(), diff, timeNow, utcNow, calcedUtc3);

				var tz = TimeZoneInfo.Local;
				Log.Info("TOD: Amb={0}, DL={1}, Ofs={2}, DLN={3}, SN={4}, Name={5}", tz.IsAmbiguousTime( timeNow ), tz.SupportsDaylightSavingTime, tz.BaseUtcOffset, tz.DaylightName, tz.StandardName, tz.DisplayName );
			}

			var currentTickCount = Environment.TickCount;

			// if ticks have not moved, no need to update!
			if( currentTickCount == s_LastTickCount ) {
				return;
			}

			EnviromentTicks = currentTickCount;

			// derive and count up how many milliseconds passed since last Update
			int dMsec = currentTickCount - s_LastTickCount;
			s_LastTickCount = currentTickCount;

			// adjust the known time by that same number of milliseconds
			Time.ApplicationTime.Milliseconds += dMsec;
			s_MsecUntilNextTimeStampUpdate -= dMsec;

			//MinutesSinceStartup
			MinutesSinceStartup = (int)( Time.ApplicationTime.Milliseconds >> 16 );

			if( s_MsecUntilNextTimeStampUpdate <= 0 ) {
				_UpdateTimeStamps();
			}
		}
		private static void _UpdateTimeStamps()
		{
			// get the current UTC time
			DateTime nativeNow = Time.GetNativeTimeNow();
			DateTime nativeUtcNow = Time.GetNativeUtcNow();

			if( s_utcOffsetSecondsAbs2 != 0 && Time.Simulated_TimeOffset == null ) {
				// A HUGE discontinuity during UtcNow could cause a big desparity in real-time projections 
				var discontinuity = nativeUtcNow - _lastLocalUtcNow;
				var discoDiff = (int)Math.Abs(discontinuity.TotalSeconds);
				if( discoDiff >= s_utcOffsetSecondsAbs2 ) {
					// reset Time sync values & stats
					if( discoDiff >= 180 ) {
						s_UtcOffset = TimeSpan.Zero;
						s_utcOffsetSecondsAbs2 = 0;
						Time._wasUtcSynchedOnline = false;
						Log.Warn( "UtcTimeOffset was reset to zero, since the internal clock seems to have been adjusted: {0} sec", discoDiff );
						CurrentState.App.MessageControl?.AddMessage( 5, "Internal Clock was Adjusted." );
					}
				}
				Time.Now = nativeNow + s_UtcOffset;
				Time.UtcNow = nativeUtcNow + s_UtcOffset;
			}
			else {
				Time.Now = nativeNow;
				Time.UtcNow = nativeUtcNow;
			}
			CoarseUtcNow = new CoarseDate( UtcNow );
			_lastLocalUtcNow = nativeUtcNow;

			s_MsecUntilNextTimeStampUpdate = TimeStampUpdateIntervalMsec;
		}

		/// <summary>
		/// Returns the current local DateTime as read from System.DateTime.Now
		/// </summary>
		/// <returns></returns>
		public static DateTime GetNativeTimeNow()
		{
			DateTime timeNow = System.DateTime.Now;
			if( Simulated_TimeOffset != null )
				timeNow += Simulated_TimeOffset.Value;
			return timeNow;
		}

		private const int TimeStampUpdateIntervalMsec = 120;
		private static int s_LastTickCount = Environment.TickCount;
		private static int s_MsecUntilNextTimeStampUpdate = 0;

		private static Dictionary<string, string> s_TimeZoneNames = new Dictionary<string, string>();

		/// <summary>
		/// Returns the Timezone portion of the DateTime using a 3-letter code for location.
		/// </summary>
		/// <param name="dt">DateTime object from which to extract the TimeZone</param>
		/// <returns></returns>
		public static string TimeZoneName( DateTime dt )
		{
			string longName;
			if( TimeZone.CurrentTimeZone.IsDaylightSavingTime( dt ) ) {
				longName = TimeZone.CurrentTimeZone.DaylightName;
			}
			else {
				longName = TimeZone.CurrentTimeZone.StandardName;
			}

			string tzName;
			if( !s_TimeZoneNames.TryGetValue( longName, out tzName ) ) {
				// use the first letter of each word in the longName to shorten it
				if( longName.Length < 5 ) {
					tzName = longName;
				}
				else {
					tzName = "";
					string[] words = longName.Split( ' ' );
					foreach( string w in words ) {
						if( w.Length >= 1 ) {
							tzName += w.Substring( 0, 1 );
						}
					}
				}
				s_TimeZoneNames.Add( longName, tzName );
			}
			return tzName;
		}

		/// <summary>
		/// Returns the current UTC DateTime as read from System.DateTime.UtcNow
		/// </summary>
		/// <returns></returns>
		public static DateTime GetNativeUtcNow()
		{
			var now = System.DateTime.UtcNow;
			if( Time.Simulated_TimeOffset != null )
				now += Time.Simulated_TimeOffset.Value;   // hack!
			return now;
		}
		private static readonly TimeSpan? Simulated_TimeOffset = null;

		/// <summary>
		/// Returns the equivalent DateTime
		/// </summary>
		/// <returns></returns>
		public DateTime ToDateTime()
		{
			return (StartupDateTime + s_UtcOffset).AddMilliseconds( Milliseconds );
		}

		/// <summary>
		/// Returns the equivalent TimeSpan
		/// </summary>
		/// <returns></returns>
		public TimeSpan ToTimeSpan()
		{
			return TimeSpan.FromMilliseconds( Milliseconds );
		}

		/// <summary>
		/// Returns the equivalent DateTime UTC time
		/// </summary>
		/// <returns></returns>
		public DateTime ToUtcDateTime()
		{
			return (StartupDateTimeUtc + s_UtcOffset).AddMilliseconds( Milliseconds );
		}

		/// <summary>
		/// Returns the total time value in hours
		/// </summary>
		/// <returns></returns>
		public double ToHours()
		{
			return (Milliseconds + 0.01) * HoursPerMillisecond;
		}

		/// <summary>
		/// Returns the total time value in minutes
		/// </summary>
		/// <returns></returns>
		public double ToMinutes()
		{
			return (Milliseconds + 0.01) * MinutesPerMillisecond;
		}

		/// <summary>
		/// Returns the total time value in seconds
		/// </summary>
		/// <returns></returns>
		public double ToSeconds()
		{
			return (Milliseconds + 0.01) * SecondsPerMillisecond;
		}

		/// <summary>
		/// Returns the total time value in seconds as a float
		/// </summary>
		/// <returns></returns>
		public float ToSecondsF()
		{
			return (Milliseconds + 0.01f) * 0.001f;
		}

		/// <summary>
		/// Returns the total time value in whole seconds
		/// </summary>
		/// <returns></returns>
		public int ToSecondsInt()
		{
			return (int)( ToSecondsAndMillis() + 0.00001 );
		}

		/// <summary>
		/// Returns the total time value in seconds with milliseconds as a fractional value.
		/// </summary>
		/// <returns></returns>
		public double ToSecondsAndMillis()
		{
			return Milliseconds * SecondsPerMillisecond;
		}

		// Initializing constructor
		public Time( long milliseconds )
		{
			Milliseconds = milliseconds;
		}

		public override string ToString()
		{
			return DisplayString();
		}

		/// <summary>
		/// Returns a string formated as (HH:MM:SS)
		/// </summary>
		/// <returns></returns>
		public string DisplayString()
		{
			return "(" + DisplayHHMMSS( false, false, false ) + ")";
		}
		/// <summary>
		/// Returns a string formated as (HH:MM:SS)
		/// </summary>
		/// <returns></returns>
		/// <param name="stopAtMinutes">If set, then this function trims the seconds off of the formatted result.</param>
		/// <param name="isRelativeTime"></param>
		public string DisplayHHMMSS( bool stopAtMinutes = false, bool shorten = false, bool isRelativeTime = false)
		{
			if( Milliseconds == NullMillisecondsValue ) {
				return "<Null>";
			}


			string negativeSign = isRelativeTime ? "+" : "";
			if( Milliseconds < 0 ) {
				return "-" + new Time( -Milliseconds ).DisplayHHMMSS( stopAtMinutes, shorten, false );
			}

			if( ( Milliseconds < MillisecondsPerSecond ) && !stopAtMinutes ) {
				return negativeSign + this.Milliseconds.ToString() + " msec";
			}

			if( ( ( Milliseconds >= ( 2 * MillisecondsPerMinute ) ) | stopAtMinutes )) {

				var h = (long)( this.Milliseconds / MillisecondsPerHour
				);
				int remainder = (int)( this.Milliseconds - h * MillisecondsPerHour );
				var m = (int)( remainder / 60000
				);
				var s = (int)( ( remainder - m * 60000 ) / 1000
				);

				if( stopAtMinutes ) {
					if( s >= 30 ) {    // round up if close!
						m++;
						if( m >= 60 ) {
							m -= 60;
							h++;
						}
					}
					if( h > 0 ) {
						if( shorten ) {
							return negativeSign + h.ToString() + ":" + m.ToString( "00" );
						}
						else {
							return negativeSign + h.ToString() + "h, " + m.ToString( "00" ) + "m";
						}
					}//-V3020
					else {
						// <1 hr
						if( m == 0 && s > 0 ) {
							return negativeSign + s.ToString() + " sec";
						}
						else {
							return negativeSign + m.ToString() + " min";
						}
					}
				}//-V320
				else {
					return negativeSign + h.ToString( "00" ) + ":" + m.ToString( "00" ) + ":" + s.ToString( "00" );
				}

			}
			else {
				var s = (long)( this.Milliseconds / MillisecondsPerSecond
				);
				var msec = this.Milliseconds - MillisecondsPerSecond * s;
				if( s >= 60 ) {
					return negativeSign + s.ToString() + " sec";   // (Never Here?)
				}
				else if( s >= 10 ) {
					return negativeSign + s.ToString() + "." + ( msec / 100 ).ToString( "0" ) + " sec"; // xx.x
				}
				else if( s >= 2 ) {
					return negativeSign + s.ToString() + "." + ( msec / 10 ).ToString( "00" ) + " sec";  // x.xx
				}
				else
					return negativeSign + s.ToString() + "." + msec.ToString( "000" ) + " sec";  // x.xxx
			}
		}

		public string HrsMinDisplayString2()
		{
			int totalMinutes = (int)(this.Milliseconds / MillisecondsPerSecond);
			int minutes = totalMinutes/ 60;
			if( totalMinutes - minutes * 60 >= 30 )
				minutes++;
			int hrs = (minutes / 60);
			minutes -= hrs * 60;
			return hrs.ToString( "" ) + ":" + minutes.ToString( "00" );
		}
		public string HrsMinDisplayString()
		{
			var hrD = ToHours();
			var hrs = (int)hrD;
			var mins = (int)((hrD-hrs)*60);
			if( hrs == 0 ) {
				if( mins == 0 )
					return "<1 min";
				return mins.ToString( "#0" ) + " min";
			}
			return hrs.ToString( "#0" ) + "h " + mins.ToString( "00" ) + "m";
		}

		public string ShortDisplayString()
		{
			var hrD = ToHours();
			// round to nearest minute
			var min30 = 0.5 / 60;
			if( hrD >= 1d - min30 / 5 ) {
				hrD += min30;
				var hrs = (int)hrD;
				var mins = (int)( ( hrD - hrs ) * 60 );
				return hrs.ToString() + ":" + mins.ToString( "00" ) + "h";

			}
			else {
				hrD += min30 / 60;
				var totalMins = hrD * 60;
				var hrs = (int)totalMins;
				var mins = (int)((totalMins-hrs)*60);
				return hrs.ToString() + ":" + mins.ToString( "00" ) + "m";
			}
		}

		// Static Convertors

		public static Time FromMilliseconds( long milliseconds )
		{
			return new Time( milliseconds );
		}

		public static Time FromSeconds( int seconds )
		{
			return new Time( seconds * MillisecondsPerSecond );
		}

		public static Time FromSeconds( double seconds )
		{
			return new Time( (long)( seconds * MillisecondsPerSecond ) );
		}

		public static Time FromMinutes( int minutes )
		{
			return new Time( minutes * MillisecondsPerMinute );
		}

		public static Time FromMinutes( double minutes )
		{
			return new Time( (long)( minutes * MillisecondsPerMinute ) );
		}

		public static Time FromHours( int hours )
		{
			return new Time( hours * MillisecondsPerHour );
		}

		public static Time FromHours( double hours )
		{
			return new Time( (long)( hours * MillisecondsPerHour ) );
		}

		public static Time From( TimeSpan span )
		{
			return new Time( (long)span.TotalMilliseconds );
		}

		// Arthemetic operator overloads
		public static Time operator +( Time left, Time right )
		{
			return new Time( left.Milliseconds + right.Milliseconds );
		}

		public static Time operator -( Time left, Time right )
		{
			return new Time( left.Milliseconds - right.Milliseconds );
		}

		public static bool operator >( Time left, Time right )
		{
			return left.Milliseconds > right.Milliseconds;
		}

		public static bool operator <( Time left, Time right )
		{
			return left.Milliseconds < right.Milliseconds;
		}

		public static bool operator >=( Time left, Time right )
		{
			return left.Milliseconds >= right.Milliseconds;
		}

		public static bool operator <=( Time left, Time right )
		{
			return left.Milliseconds <= right.Milliseconds;
		}

		/// <summary>
		/// Returns true if this time value is null as set by Time.Null
		/// </summary>
		public bool IsNull => Milliseconds == NullMillisecondsValue;//-V3115

		/// <summary>
		/// Returns true if this time value is not null as set by Time.Null
		/// </summary>
		public bool IsValid => Milliseconds != NullMillisecondsValue;//-V3115

		/// <summary>
		/// Maximum time that can be represented by a Time value
		/// </summary>
		public static readonly Time MaximumValue = Time.FromMilliseconds( long.MaxValue );

		/// <summary>
		/// Minimum time that can be represented by a Time value
		/// </summary>
		public static readonly Time MinimumValue = Time.FromMilliseconds( -8640000000 );

		/// <summary>
		/// Zero length time value
		/// </summary>
		public static readonly Time Zero = Time.FromMilliseconds( 0L );

		/// <summary>
		/// Time value used to track invalid or NULL time values
		/// </summary>
		public static readonly Time Null = Time.FromMilliseconds( NullMillisecondsValue );


		/// <summary>
		/// Returns true if time has been adjusted by an online server
		/// </summary>
		public static bool WasUtcSynchedOnline => _wasUtcSynchedOnline;

		/// <summary>
		/// Tries to verify that local time is sane by comparing it to online sources.
		/// This function does extensive retries and can take several seconds to complete.
		/// </summary>
		/// <param name="maxTries"></param>
		/// <returns></returns>
		public static bool TrySynchOnlineUtcTime( int maxTries = 1 )
		{
			if( _wasUtcSynchedOnline == true ) {
				return true;
			}
			int tries = 1;
			maxTries *= 10;
			while( !SynchOnlineUtcTime() ) {
				Utilities.ThreadSleep( 100 );
				if( tries >= maxTries || WasUtcSynchedOnline )
					break;
				tries++;
			}
			return WasUtcSynchedOnline;
		}

		private static bool _wasUtcSynchedOnline = false;

		/// <summary>
		/// Tries to verify that local time is sane by comparing it to online sources.
		/// This is meant to allow the app to more quickly return to the rest of initialization,
		/// while the actual synching continues on a background thread.
		/// </summary>
		/// <returns></returns>
		public static bool SynchOnlineUtcTime()
		{
			// safety check
			_UpdateTimeStamps();

			if( !Constants.IsNetworkCapable )
				return true;

			if( _wasUtcSynchedOnline == true )
				return true;

			Application.ThreadHandler.CreateThread( "SynchTime", _SynchOnlineUtcTime ).Start();

			return false;
		}
		/// <summary>
		/// Gets the offset of the server adjusted local time from UTC
		/// </summary>
		/// <returns></returns>
		public static TimeSpan GetLocalTimeOffset()
		{
			return Time.Now - Time.UtcNow;
		}

		/// <summary>
		/// Returns a string with the local TimeZone as reflected by it's UTC offset
		/// </summary>
		/// <returns></returns>
		public static string GetTimeZoneUTCOffset()
		{
			TimeSpan rtnVal = Time.Now - Time.UtcNow;
			int utcOffset = (int)Math.Round( rtnVal.TotalHours );
			return "utc" + ( utcOffset < 0 ? "" : "+" ) + utcOffset.ToString();
		}

		public static bool WasTimeSetByServer { get; private set; }
        public static TimeSpan SetActualUTC(string source, DateTime utcActual)
		{
			var nativeUtcNow = Time.GetNativeUtcNow();
			var delta = utcActual - nativeUtcNow;
			bool hasEvent = false;
			if( Math.Abs( delta.TotalSeconds ) > 90 )    // when this is large, Time.Now is GARBAGE until sync!
				{
				var adjNeeded = delta - Time.s_UtcOffset;
				var adjSeconds = Math.Abs( adjNeeded.TotalSeconds );
				if( adjSeconds > 60 ) {
					hasEvent = true;
					Log.Warn("Time.SetActualUTC() - Correcting Internal Clock: {0} + {1} == {2}, src:{3}, Prev:{4}", nativeUtcNow, delta, utcActual, source, Time.s_UtcOffset );
					Time.UtcNow = utcActual;
					Time.s_UtcOffset = delta;
					Time.s_utcOffsetSecondsAbs2 = (int)Math.Abs( delta.TotalSeconds * 0.5 );
					bool changeLogFilename = Time.s_HasUpdateLogfileName == false && adjSeconds > 4 * 3600;
					if( changeLogFilename ) {
						Time.s_HasUpdateLogfileName = true;
						Time._UpdateTimeStamps();
						Platform.Instance.ExecuteOnNextTick( Log.ChangeFileName );
					}
					Platform.Instance.ExecuteDelayedAction( Time.FromSeconds( 3 ), () => {
						string marker = changeLogFilename ? "!!" : "";
						CurrentState.App.MessageControl?.AddMessage( 5, source + " Clock Sync" + marker + " (" + ( (int)Time.s_UtcOffset.TotalMinutes ).ToString() + " min)" );
						if( adjSeconds > 600 )
							TimeSyncAdjusted?.Invoke();
					} );
				}
			}
			else {
				if( Time.s_utcOffsetSecondsAbs2 != 0 ) {
					hasEvent = true;
					// moved back
					Log.Warn( "Time.SetActualUTC() - internal clock is correct again: Now:{0}, Was:{1}", utcActual, Time.s_UtcOffset );

					Time.s_UtcOffset = TimeSpan.Zero;
					Time.s_utcOffsetSecondsAbs2 = 0;
				}
			}

			try {
				if( hasEvent ) {
					if(TimeSynched != null)
						TimeSynched();
				}
			}
			catch {
				// don't know why this fails, but it fails during fast init cases
			}

			Time.CoarseUtcNow = new CoarseDate( Time.UtcNow );
			Log.Info("SynchOnlineUtcTime completed: {0}, {1}, {2}", Time.s_UtcOffset, Time.Now, Time.UtcNow );

			Time._UpdateTimeStamps();
			Log.Info( "SynchOnlineUtcTime completed2: {0}, {1}, {2}", Time.s_UtcOffset, Time.Now, Time.UtcNow );
			return Time.s_UtcOffset;
		}
		public static event Action TimeSyncAdjusted;
		public static event Action TimeSynched;
		private static void _SynchOnlineUtcTime()
		{
			if( !UI.IsInternetEnabled )
				return;  // Wait until next call!

			if( Time.ApplicationTime < s_SynchTimeExpiration )
				return;  // Wait until next call!

			if( Manifest.WxBaseURL == null )
				return;  // can't get here during fast init cases!

			DateTime onlineUTC = new DateTime();
			HttpWebRequest req = null;
			try {
				Log.Info( "Attempting SynchOnlineUtcTime...");
				req = (HttpWebRequest)WebRequest.Create( Updating.UpdaterConstants.TimeServerUrl + "?nc=" + CurrentState.App.GetNextWebRequestCount() );
				req.Timeout = 3 * 1000;
				s_SynchTimeExpiration = Time.ApplicationTime + Time.FromSeconds( 8 );

				using( WebResponse response = req.GetResponse() ) {
					var sr = new System.IO.StreamReader( response.GetResponseStream() );
					var dateString = sr.ReadToEnd();
					sr.Close();

					string[] dateParts = dateString.Split( '.' );
					var onlineYear = int.Parse( dateParts[0] );
					var onlineMonth = int.Parse( dateParts[1] );
					var onlineDay = int.Parse( dateParts[2] );
					var onlineHour = int.Parse( dateParts[3] );
					var onlineMinutes = int.Parse( dateParts[4] );
					var onlineSeconds = int.Parse( dateParts[5] );

					onlineUTC = new DateTime( onlineYear, onlineMonth, onlineDay, onlineHour, onlineMinutes, onlineSeconds );

					Time.WasTimeSetByServer = true;

					Time.SetActualUTC( "Internet", onlineUTC );

					Time._wasUtcSynchedOnline = true;
				}
			}
			catch( Exception ex ) {
				Log.Warn( "SynchOnlineUtcTime() - server connect failed: {0}", ex.Message );
				return;
			}
			finally {
				s_SynchTimeExpiration = Time.Zero;
			}
		}

		/// <summary>
		/// Time value representing the maximum duration the app can run or it will crash due to time roll-over.
		/// i.e. Time.ApplicationTime > MaxTime should never occur or it will crash the app.
		/// </summary>
		public static readonly Time MaxTime = new Time(long.MaxValue);

		// *************
		// properties
		// *************
		public const long MillisecondsPerSecond = 1000L;
		public const long MillisecondsPerMinute = 60000L;
		public const long MillisecondsPerHour = 3600000L;

		public const double SecondsPerMillisecond = 0.001;
		public const double MinutesPerMillisecond = 1.0/ 60000.00;
		public const double HoursPerMillisecond =1.0 / 3600000.0;
		// *************
		// fields

		/// <summary>
		/// The field that holds the time value, in milliseconds
		/// </summary>
		[XmlAttribute( "msec" )]
		public long Milliseconds;

		private const long NullMillisecondsValue = -9223372036854775808;

		private static bool s_HasUpdateLogfileName = false;
		private static Time s_SynchTimeExpiration = Time.Zero;
		public static DateTime CreateDateTime( Int64 ticks, string reason )
		{
			if( ticks > 946392768000000000 || ticks < 0 ) {
				if( !Log.ErrorLimited( "CreateDateTime() - invalid TICKS!: {0}, {1}", ticks, reason ) )
					Log.Warn( "CreateDateTime() - invalid TICKS!: {0}, {1}", ticks, reason );

				ticks = MathUtil.Clamp( ticks, 0, 946392768000000000 );
			}
			return new DateTime( ticks );
		}
	}
}
