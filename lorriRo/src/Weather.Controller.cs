/*
 * Merges several weather sources into query results for the rest of the program. TAF text and
 * ADS-B winds-aloft text are parsed and stored per airport in update tables. WindsAloftGeoSearch
 * combines the stored winds database with those updates under a lock on _windsAloftUpdates, drops
 * expired entries, and is the base for the nearest-wind helpers. Current pressure comes from the
 * nearest fresh METAR and is cached between timed refreshes. Say-weather text is downloaded into
 * SayWeatherStationsTable and marked dirty, and UpdateSayWeatherMetars later copies the table's
 * stubs into SayWeatherStations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using lorriRo.Data;

namespace lorriRo
{
  public partial class Weather
  {
    public partial class Controller
    {
      //--------------------------------------------------------------------------------------------------
      //
      // 
      public void TafUpdate(string airport, string text)
      {
        try
        {
          // Any parse exception is caught below and logged with the raw text. A result is stored
          // only if it is non-null and has a valid location.
          Taf taf = _tafParser.Parse(text);
          if (taf != null && taf.Location.IsValid)
          {
            // Stamped with the coarse time of receipt, not with any time inside the report.
            taf.PostedDate_UTC = Time.CoarseUtcNow;
            // Both tables are written inside one Lock.Execute on _tafUpdates, so a reader holding
            // that lock never sees only one of them changed.
            Lock.Execute(_tafUpdates, "TafUpdate", () =>
            {
              // Keyed by the caller's airport string, not by any ID parsed from the text, so a
              // later update for the same key replaces the earlier one.
              _tafUpdates[airport] = taf.ToStub(true);
              Taf.Stub.TafUpdates[airport] = taf;         // overwrite core file if we got a current one.
            }, 300);
          }
        }
        catch (Exception ex)
        {
          Log.Warn("TafUpdate() - failed: {0}, {1}", text, ex);
        }
      }

      //--------------------------------------------------------------------------------------------------
      //
      // 
      private void LoadWinds(string windsQtrFilename)
      {
        try
        {
          // The path comes only from Constants.WeatherDir. If Create throws, the error is logged
          // and _windsDB keeps its previous value; while it is null, searches treat it as empty.
          string fname = Constants.WeatherDir + "winds.str";
          _windsDB = SectorTree<WindsAloft>.Create("Winds", fname, new WindsAloft.SectorSerializer(), false);
        }
        catch (Exception e)
        {
          Log.Exceptions.Log("Load WINDS From QTR", e);
        }
      }

      //--------------------------------------------------------------------------------------------------
      //
      // 
      public List<WindsAloft> WindsAloftGeoSearch(Coordinate centerPoint, Distance radius)
      {
        // The rectangle search over-covers the circle, so each result is then checked against the
        // exact distance and kept only if strictly closer than radius, nearest first. With a 10 nm
        // radius, a station 9 nm away is kept and one in a rectangle corner 12 nm away is dropped.
        return WindsAloftGeoSearch(new GeoRectangle(centerPoint, radius))
          .Select(wind => new { wind = wind, d = Distance.BetweenCoords(wind.Location, centerPoint) })
          .Where(a => a.d < radius)
          .OrderBy(a => a.d.Feet)
          .Select(a => a.wind)
          .ToList();
      }

      //--------------------------------------------------------------------------------------------------
      //
      // 
      public List<WindsAloft> WindsAloftGeoSearch(GeoRectangle rect)
      {
        // Search fills the list through ref. The empty list in the null case keeps the later Count
        // check from failing.
        List<WindsAloft> allReportsInArea = null;
        if (_windsDB != null)
          _windsDB.Search(rect, ref allReportsInArea);
        else
          allReportsInArea = new List<WindsAloft>();

        List<WindsAloft> resultList = new List<WindsAloft>();
        // Reports dated at or before now minus WINDS_EXPIRE_HRS are dropped unless
        // DisableReportExpiration is set.
        var validDate = Time.UtcNow.AddHours(-WINDS_EXPIRE_HRS);
        // Records the airports that already got a result from the stored pass, so the update pass
        // below does not add them again.
        var airportsUpdated = new List<string>();

        // Two passes run under the lock. The first covers stored reports and runs only when the
        // database is ready. The second adds updates inside rect that have forecasts, are
        // unexpired and were not already added. It iterates a ToArray copy of the values.
        Lock.Execute(_windsAloftUpdates, "WindsAloftGeoSearch", () =>
        {
          if (_windsDB != null && _windsDB.IsReadyForUse && allReportsInArea.Count > 0)
            foreach (var storedReport in allReportsInArea)
            {
              // override with network update if there is one
              WindsAloft w = storedReport;
              WindsAloft update;
              // An update replaces the stored report only if it has forecasts and is newer.
              // Otherwise it is removed from _windsAloftUpdates, so stale updates do not keep
              // shadowing fresher stored data.
              if (_windsAloftUpdates.TryGetValue(w.Airport, out update))
              {
                // remove or replace with winds that we got from ADSB recently.
                if (update.Forcasts != null && update.DateReported_UTC > w.DateReported_UTC)
                {
                  if (storedReport.Airport != w.Airport)
                    w = _windsAloftUpdates[storedReport.Airport];
                  else
                    w = update;
                }
                else
                  _windsAloftUpdates.Remove(storedReport.Airport);
              }

              // Expiry is applied after any replacement, so a fresh update can keep an airport
              // whose stored report has expired.
              if (DisableReportExpiration || w.DateReported_UTC > validDate)
              {
                airportsUpdated.Add(w.Airport);
                resultList.Add(w);
              }
            }

          // Now go through the updates....
          foreach (var w in _windsAloftUpdates.Values.ToArray())
            if (rect.ContainsCoord(w.Location))
              if (w.Forcasts != null)
                if (DisableReportExpiration || w.DateReported_UTC > validDate)
                  if (!airportsUpdated.Contains(w.Airport))
                    resultList.Add(w);
        }, 300);

        // Not sorted: stored-pass entries come first, then added updates.
        return resultList;
      }

      //--------------------------------------------------------------------------------------------------
      //
      // 
      public WindsAloft WindsAloftFindNearest(Coordinate location, Distance maxRadius)
      {
        // WindsAloftFindAll returns results sorted nearest first, so element 0 is the nearest
        // within maxRadius. Null means nothing was found.
        WindsAloft[] found = WindsAloftFindAll(location, maxRadius);
        if (found == null || found.Length == 0)
          return null;
        return found[0];      // close enough to the first one.
      }

      //--------------------------------------------------------------------------------------------------
      //
      // 
      public WindsAloft[] WindsAloftFindAll(Coordinate coord, Distance maxRadius)
      {
        List<Coordinate> coords = new List<Coordinate>();
        // The search rectangle spans the points at maxRadius to the north, east, south and west of
        // coord.
        coords.Add(Utilities.Geo.FindCoordinateAtDistanceAndBearing(coord, maxRadius, Angle.Zero));
        coords.Add(Utilities.Geo.FindCoordinateAtDistanceAndBearing(coord, maxRadius, Angle.FromDegrees(90)));
        coords.Add(Utilities.Geo.FindCoordinateAtDistanceAndBearing(coord, maxRadius, Angle.FromDegrees(180)));
        coords.Add(Utilities.Geo.FindCoordinateAtDistanceAndBearing(coord, maxRadius, Angle.FromDegrees(270)));
        GeoRectangle rect = new GeoRectangle(coords);

        List<WindsAloft> searchWinds =
        WindsAloftGeoSearch(rect);

        // Same exact-distance filter and nearest-first order as the circle overload, returned as
        // an array.
        var allWindsSorted = searchWinds
          .Select(winds => new { winds = winds, d = Distance.BetweenCoords(winds.Location, coord) })
          .Where(a => a.d < maxRadius)
          .OrderBy(a => a.d.Feet)
          .Select(a => a.winds)
          .ToArray();

        return allWindsSorted;
      }

      //--------------------------------------------------------------------------------------------------
      //
      // 
      public void WindsAloftUpdate(string airport, string text)
      {
        try
        {
          // A null parse result is ignored without logging. Exceptions are logged with the raw
          // text.
          WindsAloft w = _windsParser.ParseFromADSB(text);
          if (w != null)
          {
            // During stream playback the report time is replaced with the current time, so
            // replayed winds are not dropped by the expiry check in WindsAloftGeoSearch.
            if (Adsb.AdsbStreamPlayback.Instance != null)
              w.DateReported_UTC = Time.UtcNow;
            // Any location from the parsed text is replaced by the station or airport position for
            // the ICAO code. An unknown code gives an invalid location, and the update is only
            // logged.
            Coordinate airportCoord = NavDB.Find.WeatherStationOrAirportLocationByICAO_Code(airport);
            w.Location = airportCoord;
            if (w.Location.IsValid)
            {
              Lock.Execute(_windsAloftUpdates, "WindsAloftUpdate", () =>
              {
                // Last update per airport wins. Entries are read, and pruned when stale, by
                // WindsAloftGeoSearch.
                _windsAloftUpdates[airport] = w;
              }, 300);
            }
            else
            {
              Log.WarnLimited("WindsAloftUpdate() - airport not found: {0}", airport);
            }
          }
        }
        catch (Exception ex)
        {
          Log.Warn("WindsAloftUpdate() - failed: {0}, {1}", text, ex);
        }
      }

      //--------------------------------------------------------------------------------------------------
      //
      public bool GetCurrentPressure(out Metar.ParsedPressure pressure, out Metar.Stub sourceMetar)
      {
        // Throttles the search. Until ApplicationTime passes TimeForNextPressureUpdate, the cached
        // values are returned unchanged.
        if (Time.ApplicationTime > TimeForNextPressureUpdate)
        {
          // CvgMinVis is passed as the radius in nautical miles. On failure the ref fields keep
          // their previous values, so the outputs can still carry an older pressure while the
          // method returns false.
          _isCurrentPressureValid = FindNearestPressureReport(CvgMinVis, ref _nearestPressure, ref _nearestMetar);
          if (_nearestPressure != null)
            if (!_nearestPressure.IsValid)
            {
              // A parsed but invalid pressure is cleared so callers never receive it.
              _nearestPressure = null;
              _isCurrentPressureValid = false;
            }

          // Retries after 10 s when no pressure is held, and waits 30 s once one is held.
          var delay = _nearestPressure != null ? Time.FromSeconds(30) : Time.FromSeconds(10);
          TimeForNextPressureUpdate = Time.ApplicationTime + delay;
        }

        sourceMetar = _nearestMetar;
        pressure = _nearestPressure;
        return _isCurrentPressureValid;
      }

      //--------------------------------------------------------------------------------------------------
      //
      private Int32 _FindDist2_S12(Coordinate c1, Coordinate c2)
      {
        // Coarse squared distance, used only to order stations, so no square root is needed. Each
        // difference is shifted right 12 bits: 8192 base units becomes 2, which contributes 4.
        Int32 dLat = (c1.Latitude.BaseUnits - c2.Latitude.BaseUnits) >> 4 >> 8;          // coarse, S12 unit converted to badly rounded S8
        Int32 dLng = (c1.Longitude.BaseUnits - c2.Longitude.BaseUnits) >> 4 >> 8;
        return dLat * dLat + dLng * dLng;
      }

      //--------------------------------------------------------------------------------------------------
      //
      private bool FindNearestPressureReport(int radiusNM, ref Metar.ParsedPressure pressure, ref Metar.Stub sourceMetar)
      {
        // Rectangle around the current location, sized from radiusNM.
        var metarStubs = CurrentState.WeatherController.MetarsGeoSearch(new GeoRectangle(CurrentState.PersistentState.CurrentLocation, Distance.FromNauticalMiles(radiusNM)));
        if (metarStubs != null && metarStubs.Count > 0)
        {
          if (metarStubs.Count > 1)
          {
            var curLoc = CurrentState.PersistentState.CurrentLocation;
            // Nearest-first by the coarse squared distance from the current location.
            metarStubs.Sort((Metar.Stub m1, Metar.Stub m2) =>
            {
              Int32 dist1 = _FindDist2_S12(curLoc, m1.Location);
              Int32 dist2 = _FindDist2_S12(curLoc, m2.Location);
              return dist1.CompareTo(dist2);
            });
          }
          // Stubs reported more than two hours ago are skipped, so a fresher but farther station
          // can be chosen over a stale closer one.
          CoarseDate agedDate = new CoarseDate(Time.UtcNow.AddHours(-2));

          foreach (var stub in metarStubs)
          {
            // forget about stale pressures, even if they are the closest station.
            if (stub.ReportedDate_UTC.CodedValue > agedDate.CodedValue)
            {
              // The first fresh stub, in nearest order, whose text yields a pressure supplies the
              // result. Stubs that fail to deserialize or parse are skipped.
              var metar = Metar.DeserializeItem(stub);
              if (metar != null)
              {
                metar.Location = stub.Location;
                Metar.ParsedPressure p = new Metar.ParsedPressure();
                string rawtext = metar.Text;
                if (p.Parse(ref rawtext, false))
                {
                  sourceMetar = stub;
                  pressure = p;
                  return true;
                }
              }
            }
          }
        }
        return false;
      }


      //--------------------------------------------------------------------------------------------------
      //
      public List<MetarPressure> FindNearbyPressureReports(Coordinate loc, int radiusNM)
      {
        // Returns an empty list when nothing is in the rectangle around loc.
        var metarStubs = CurrentState.WeatherController.MetarsGeoSearch(new GeoRectangle(loc, Distance.FromNauticalMiles(radiusNM)));
        if (metarStubs == null || metarStubs.Count == 0)
          return new List<MetarPressure>(0);

        var result = new List<MetarPressure>(metarStubs.Count);

        if (metarStubs.Count > 1)
        {
          // Ordering uses the current location, not loc, so the list is nearest to the current
          // position.
          var curLoc = CurrentState.PersistentState.CurrentLocation;
          metarStubs.Sort((Metar.Stub m1, Metar.Stub m2) =>
          {
            Int32 dist1 = _FindDist2_S12(curLoc, m1.Location);
            Int32 dist2 = _FindDist2_S12(curLoc, m2.Location);
            return dist1.CompareTo(dist2);
          });
        }

        // Same two-hour freshness cutoff, but every fresh stub with a parsable pressure is
        // returned, not just the first.
        CoarseDate agedDate = new CoarseDate(Time.UtcNow.AddHours(-2));
        foreach (var stub in metarStubs)
        {
          // forget about stale pressures, even if they are the closest station.
          if (stub.ReportedDate_UTC.CodedValue > agedDate.CodedValue)
          {
            var metar = Metar.DeserializeItem(stub);
            if (metar == null)
              continue;
            metar.Location = stub.Location;
            Metar.ParsedPressure p = new Metar.ParsedPressure();
            string rawtext = metar.Text;
            if (p.Parse(ref rawtext, false))
            {
              // Pairs the stub with its parsed pressure.
              var mp = new MetarPressure() { Metar = stub, Pressure = p };
              result.Add(mp);
            }
          }
        }

        return result;
      }

      /// <summary>
      /// Plain holder for one FindNearbyPressureReports result.
      /// </summary>
      public class MetarPressure
      {
        public Metar.Stub Metar;
        public Metar.ParsedPressure Pressure;
      }



      //--------------------------------------------------------------------------------------------------
      //
      // This assumes that the coms functions make all calls into these command functions thread safe...
      public void UpdateSayWeatherMetars()
      {
        // The flag is cleared before copying, so a refresh that sets it again afterwards triggers
        // another copy on the next call.
        if (IsSayWeatherDataDirty && IsSayWeatherEnabled)       // never mind if we're not using it.
        {
          IsSayWeatherDataDirty = false;

          // MetarsLock is taken before the table lock. The list is rebuilt from each table entry's
          // stub (Item2).
          lock (MetarsLock)   // May be locked forever in Android...
            lock(SayWeatherStationsTable)
            {
              SayWeatherStations.Clear();
              foreach (var t in SayWeatherStationsTable.Values)
                SayWeatherStations.Add(t.Item2);
            }
        }
      }

      //--------------------------------------------------------------------------------------------------
      //
      // This function call should be threadsafe, or it should be locked by the caller.
      public void RetrieveSayWeatherData_Online()
      {
        // Nothing is downloaded while say-weather is disabled.
        if (!IsSayWeatherEnabled)
          return;

        // Null covers both no data and a caught WebException.
        string saydata = _RetrieveSayWeatherData_Online();
        if (saydata != null)                        // null means "no update yet" or "error accessing"
        {
          // This only gets called at startup, and at specific pointers from smoothpathing, so there should be no issue.
          lock(SayWeatherStationsTable)
          {
            // Runs under the table lock, which UpdateSayWeatherMetars also takes, so the copy
            // cannot happen mid-rewrite. The dirty flag is set afterwards so the next update
            // copies the new contents.
            IsSayWeatherDataDirty = false;            // turn off until after this population.

            _UpdateSayWeatherMetarsTable(saydata);

            IsSayWeatherDataDirty = true;             // just to be sure.
          }
        }
      }
      //--------------------------------------------------------------------------------------------------
      //
      private string _RetrieveSayWeatherData_Online()
      {
        StreamReader sr = null;
        // Failures are logged with only the part of the URL before '?'.
        string url = CurrentState.Settings.MetarFeedUrl;
        try
        {
          int status;
          // Only WebException is caught, and other exceptions propagate. The reader is disposed in
          // finally on every path.
          sr = new StreamReader(Downloader.DownloadFileStream(url, out status, true, true, 3000));
          return sr.ReadToEnd();
        }
        catch (WebException ex)
        {
          Log.WarnLimited("_ReadSayWeatherData() - failed: {0}, {1}", url.Split('?')[0], ex.Message);
          return null;
        }
        finally
        {
          sr?.Dispose();
        }
      }

      //--------------------------------------------------------------------------------------------------
      //
      private void _UpdateSayWeatherMetarsTable(string data)
      {
        // parse this sucker... Each record is:
        // "airport", ([\r\n] for readability... not actually in example format)

        int i = 1;                        // skip [ and the following line break
        // Walks an array of quoted records. After each closing quote, i jumps two characters, past
        // the quote and its separator. Example: ["KABC ...","KXYZ ..."] starts at index 1 on a
        // quote and ends when ']' is reached.
        int rlen = data.Length;
        int airportCount = 0;
        while (i < rlen)
        {
          if (data[i] == '"')
          {
            ++i;          // past the quote.
            int endQuote = data.IndexOf('"', i);
            if (endQuote < 0)
            { 
              Log.WarnLimited("SayWeather Parsing issue #2: {0}, {1}, {2}", airportCount, i, data);      // exit without further adjusting the master list.
              return;
            }

            string rawmetarLine = data.Substring(i, endQuote - i);
            // The station key is the record's first four characters, trimmed.
            string saystation = rawmetarLine.Substring(0, 4).Trim();
            i = endQuote + 2;           // past quote and separator.

            ValueTuple<string, Weather.Metar.Stub, Weather.Metar> existingRec;
            // right now trying to do it with raw text...
            if (!SayWeatherStationsTable.TryGetValue(saystation, out existingRec) || existingRec.Item1 != rawmetarLine)
            {
              // A null result skips the record and leaves any earlier table entry in place.
              var metar = _MetarUpdate(saystation, rawmetarLine, false);
              if (metar != null)
              {
                existingRec.Item3 = metar;
                existingRec.Item2 = metar.ToStub();
                existingRec.Item2.FilePosition = -1;
                SayWeatherStationsTable[saystation] = existingRec;
              }
            }
          }
          else
          {
            // this is the end of the array, we should be past the \r\n combo that precedes a ]
            if (data[i] != ']')
            {
              // On malformed input the method returns. Entries already written in this pass stay
              // in the table, and SayWeatherStations changes only when UpdateSayWeatherMetars
              // runs.
              Log.WarnLimited("SayWeather Parsing issue: {0}, {1}, {2}", airportCount, i, data);
              return;                   // there's a problem. Exit without adjusting the main list.
            }
            break;                      // we're done.
          }
        }
      }
    }
  }
}
