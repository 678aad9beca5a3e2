using System;
using System.Collections.Generic;
using lorriRo.Adsb;
using static lorriRo.Coordinate;
#if SUPERIFLY
#endif

namespace lorriRo.Adsb
{
	public class LightningImageData
	{
		public int CurrentIndex;
		public Dictionary<int, LightningRecord> Strikes = new Dictionary<int, LightningRecord>();
		public Dictionary<int, LightningRecord> StrikesNext = new Dictionary<int, LightningRecord>();
		public int PreparationHour { get; private set; }
		public int PreparationMinute { get; private set; }

		public DateTime PreparationTime { get; set; }
		public bool WasTimeSet { get; private set; }


		public void AddStrikeResult(CoarseCoordinate cc, byte value)
		{
			LightningRecord r;
			int hash = cc.Hash;
			if(!Strikes.TryGetValue(hash, out r))
			{
				r = new LightningRecord();
				r.Location = cc;
			}
			r.Values[CurrentIndex] = value;
			Strikes[hash] = r;
		}


		public List<LightningResult> GetResults()
		{
			List<LightningResult> results = new List<LightningResult>(Strikes.Count);
			lock(Strikes)
			{
				foreach(KeyValuePair<int, LightningRecord> r in Strikes)
				{
					LightningRecord rec = r.Value;
					LightningResult res = new LightningResult() {Location = rec.Location, StrikesPolarityValue = rec.Values.GetAccumulatedResult()};
					results.Add(res);
				}
			}
			return results;
		}


		public void IncrementIndex()
		{
			CurrentIndex = 0;
			Dictionary<int, LightningRecord> t = Strikes;
			Strikes = StrikesNext;
			StrikesNext = t;

			foreach(KeyValuePair<int, LightningRecord> r in t)
			{
				LightningRecord rec = r.Value;
				if(!rec.Values.Reset(CurrentIndex))
				{
					Strikes.Add(r.Key, r.Value);
				}
			}
			t.Clear();
		}


		static DateTime _minPrepTimePlayback;
		public void SetPreparationTime(int hour, int minute)
		{
			WasTimeSet = true;
			PreparationHour = hour;
			PreparationMinute = minute;

			DateTime utcNow = Time.UtcNow;
			int curHour = utcNow.Hour;
			int curMin = utcNow.Minute;
			int deltaDays = 0;
			while(minute < 0)
			{
				minute += 60;
				hour--;
			}
			while(minute >= 60)
			{
				minute -= 60;
				hour++;
			}
			while(hour < 0)
			{
				hour += 24;
				deltaDays--;
			}
			while(hour >= 24)
			{
				hour -= 24;
				deltaDays++;
			}
			if(deltaDays != 0)
			{
				utcNow = utcNow.AddDays(deltaDays);
				Log.Warn("SetPreparationTime, resulted in Day Skew: {0}, {1}, {2}", deltaDays, hour, minute);
			}
			Log.Warn("SetPreparationTime() result: {0}, {1}", hour, minute);
			DateTime dt = new DateTime(utcNow.Year, utcNow.Month, utcNow.Day, hour, minute, 0, DateTimeKind.Utc);
			if(AdsbDevice.Playback != null)
			{
				dt = Time.UtcNow - TimeSpan.FromMinutes(30);
				if(dt < _minPrepTimePlayback)
				{
					dt = _minPrepTimePlayback;
				}
				_minPrepTimePlayback = dt + TimeSpan.FromMinutes(1);
			}
			else
			{
				DateTime minDT = Time.UtcNow - TimeSpan.FromMinutes(5); //more lenient to catch up faster after reconnect
				if(dt < minDT)
				{
					dt = minDT;
				}
				else if(dt > Time.UtcNow)
				{
					dt = Time.UtcNow;
				}
			}
			PreparationTime = dt;
		}
	}
}
