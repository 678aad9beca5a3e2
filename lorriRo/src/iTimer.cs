/*
 * Runs a set of countdown timers, shows them in up to five timer instruments, raises a popup alert
 * when one expires, and provides the forms for editing and listing them. A self-rescheduling
 * static UpdateAll ticks about once per second. It turns elapsed milliseconds into whole seconds
 * and passes them, together with take-off and on-ground flags taken from the flight phase, to each
 * timer's _Update state machine (Reset, Running, Paused, Expired). After every tick
 * UpdateTimersToShow hands each instrument slot either its statically bound timer or the dynamic
 * timer nearest to expiry. Expiry flags the timer's nested Alert, which the Updater polls for
 * severity; acknowledging it restarts or pauses the timer. Form edits call OnTimerChanged, which
 * saves the '~'/'|' string in SerializedTimers, and LoadTimers rebuilds Timers from that string.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using lorriRo.Alerting;
using lorriRo.Controls;
using lorriRo.Forms;
using lorriRo.MapControls;
using Point = System.Drawing.Point;

namespace lorriRo {

  internal class iTimer {
    /// <summary>
    /// Sizes every slot array. A slot index is an InstrumentType minus Timer1, so slots run 0..4,
    /// and slot 0 can never hold a static binding because HasStaticBinding needs an index above 0.
    /// </summary>
    private const    int     MaxInstruments = 5;
    /// <summary>
    /// A value with zero Milliseconds marks the first UpdateAll call; after that it holds the time
    /// of the previous tick.
    /// </summary>
    private static   Time    s_TimeOfLastUpdate;
    /// <summary>
    /// Carries the milliseconds left over after rounding to whole seconds. It can be negative when
    /// a tick was rounded up, and the next tick adds it back.
    /// </summary>
    private static   int     s_LastUpdateRemainder_msec;
    private static   int     s_UpdateCount;
    /// <summary>
    /// Rebuilt on every UpdateTimersToShow pass; entry i is the timer that owns slot i on this
    /// pass, or null.
    /// </summary>
    private static   iTimer[]                   s_StaticInstrumentBindings = new iTimer[MaxInstruments];
    /// <summary>
    /// Starts as OnGround and is overwritten only by phases at or above Taxi, so lower phases never
    /// replace the remembered value.
    /// </summary>
    private static   FlightPhase             s_LastFlightPhase = FlightPhase.OnGround;
    public static    List<iTimer> Timers         = new List<iTimer>();
    /// <summary>
    /// Menu labels. The option handlers cast each array index to the enum, so the entry order
    /// follows the enum values.
    /// </summary>
    public static    string[] StartTriggerOptions  = new string[] {"Started Manually", "Auto-Starts on Take-off"};
    public static    string[] RestartModeOptions   = new string[] {"Runs Once (Manual Restart)", "Auto-Restarts on Expiration", "Auto-Restarts on Acknowledged" };
    /// <summary>
    /// Reset keeps SecondsRemaining equal to DurationSeconds, Running counts down in _Update,
    /// Paused holds the count, and Expired is entered by OnExpired once the count reaches zero or
    /// below.
    /// </summary>
    public enum _State {
      Reset,
      Running,
      Paused,
      Expired
    }

    public enum _StartTrigger {
      Manual,
      OnTakeOff
    }

    /// <summary>
    /// The numeric value is written as field 3 of the serialized record. RestartOnAcknowledged is
    /// 1, which is why the form tests RestartMode &gt; 0.
    /// </summary>
    public enum _RestartMode {
       RunOnce,
       RestartOnAcknowledged
    }

    /// <summary>
    /// Each record is preceded by '~', and LoadTimers skips the text before the first '~'. The
    /// initial value contains no '~', so it loads as zero timers.
    /// </summary>
    public static string SerializedTimers = "0|1|2|3|4";



    public string Name;
    public int    DurationSeconds;

    public _StartTrigger StartTrigger ;

    public _RestartMode RestartMode ;

    public bool IsPausedOnGround ;

    public Instrument BoundInstrument;

    /// <summary>
    /// Both 0 (binding checkbox cleared) and -1 (instrument menu unbound) count as dynamic, so a
    /// timer in either state competes for the unbound instruments.
    /// </summary>
    public bool IsDynamicallyBound => StaticInstrumentBindingIndex <= 0;

    public bool HasStaticBinding => StaticInstrumentBindingIndex > 0;

    //------------------------------------------
    // StaticInstrumentBinding

    public int ListIndex = -1;               // Index in the list of timers

    /// <summary>
    /// A 0-based instrument slot. Values above 0 bind the timer to Timer2..Timer5; 0 and below
    /// leave it dynamic.
    /// </summary>
    public int StaticInstrumentBindingIndex;

    /// <summary>
    /// Reverses the slot calculation by adding the slot to Timer1, so slot 2 gives the type two
    /// after Timer1.
    /// </summary>
    public InstrumentType StaticInstrumentBindingType => (InstrumentType) (StaticInstrumentBindingIndex + (int)InstrumentType.Timer1);

    /// <summary>
    /// Read by Instrument.IsRelevant to keep a reset bound instrument visible, and by the tie-break
    /// in _UpdateBoundsTimersToShow when two timers share a slot.
    /// </summary>
    public bool AlwaysShowStaticInstrument = true;
    //------------------------------------------

    protected static List<iTimer>    s_DynamicTimersToShow     = new List<iTimer>();
    /// <summary>
    /// Candidate list built fresh on each pass. It is compared with s_DynamicTimersToShow, so the
    /// shown order only changes when the set of timers changes.
    /// </summary>
    protected static List<iTimer>    s_NextDynamicTimersToShow = new List<iTimer>();
    protected static List<Instrument> s_DynamicInstrumentsShown = new List<Instrument>();
    protected static List<Instrument> s_BoundInstrumentsShown   = new List<Instrument>();
    private static   StringBuilder   _sb = new StringBuilder();

    /// <summary>
    /// Recomputed on every tick from _Update's out parameter. State stays Running while this is
    /// true; the countdown is simply skipped.
    /// </summary>
    public bool IsCurrentlyPausedOnGround ;

    public _State State ;
    public int    SecondsRemaining ;

    /// <summary>
    /// Keeps OnExpirationAcknowledged from restarting or pausing the same expiry twice, and
    /// OnExpired sets it back to false.
    /// </summary>
    public bool WasExpirationAcknowledged ;

    /// <summary>
    /// Refreshed by _UpdateDisplayText; both instruments and the list form read this cached text.
    /// </summary>
    public string DisplayText ;

    public bool IsExpandedInGui ;

    public Alert ExpirationAlert;
    /// <summary>
    /// Zero Milliseconds means the timer has not expired yet, and GetSecondsSinceExpiration then
    /// returns 0.
    /// </summary>
    public Time  LastExpirationTime;

    /// <summary>
    /// ExpirationAlert must exist before Reset is called, because Reset reads
    /// ExpirationAlert.IsActive. Reset then sets SecondsRemaining to durationSec and builds the
    /// first DisplayText.
    /// </summary>
    public iTimer(string name, int durationSec) {
      Name = name;
      DurationSeconds = durationSec;
      ExpirationAlert = new Alert(this);
      Reset();
    }

    public override string ToString() {
      return "Timer[" + Name + ", " + SecondsRemaining + " of " + DurationSeconds + " sec]";
    }

    public bool IsStarted => State == _State.Running || State == _State.Paused;

    public bool IsRunning => State == _State.Running;

    public bool IsPaused => State == _State.Paused;

    public bool IsExpired => State == _State.Expired;

    public bool IsReset => State == _State.Reset;

    /// <summary>
    /// An expired timer counts as active, but a running timer that is paused on the ground does
    /// not, so _FindNextDynamicTimerToExpire only falls back to ground-paused timers.
    /// </summary>
    public bool IsActive => IsExpired || (State == _State.Running && !IsCurrentlyPausedOnGround);

    /// <summary>
    /// An expired timer shows the time since expiry in parentheses with a minus sign, so 75 seconds
    /// after expiring it reads "(-1:15)". The bound instrument is marked dirty so it redraws with
    /// the new text.
    /// </summary>
    private void _UpdateDisplayText() {
      if (IsExpired) {
        string timeStr = GetDisplayText(GetSecondsSinceExpiration());
        DisplayText = "(-" + timeStr + ")";
      } else {
        DisplayText = GetDisplayText(SecondsRemaining);
      }

      if (BoundInstrument != null) BoundInstrument.IsDirty = true;
    }

    /// <summary>
    /// Zero or negative input gives "0:00". Otherwise 65 gives "1:05" and 3725 gives "1:02:05";
    /// minutes are padded only when an hour part is shown.
    /// </summary>
    public static string GetDisplayText(int secRemaining) {
      if (secRemaining <= 0) return "0:00";

      int hr, min, sec;
      ConvertSecondsToHMS(secRemaining, out hr, out min, out sec);

      if (hr <= 0) return min + ":" + sec.ToString("00");

      return hr + ":" + min.ToString("00") + ":" + sec.ToString("00");
    }

    /// <summary>
    /// The cast applies to the millisecond difference before the integer division by 1000, so
    /// partial seconds are dropped: 1999 ms gives 1.
    /// </summary>
    public int GetSecondsSinceExpiration() {
      if (LastExpirationTime.Milliseconds == 0) return 0;

      return (int)(Time.ApplicationTime.Milliseconds - LastExpirationTime.Milliseconds) / 1000;
    }

    /// <summary>
    /// For 3725 seconds: 3725 % 3600 = 125, seconds = 125 % 60 = 5, minutes = 125 / 60 = 2, hours =
    /// 3725 / 3600 = 1.
    /// </summary>
    public static void ConvertSecondsToHMS(int totalSeconds, out int hours, out int minutes, out int seconds) {
      int secondsInHour = totalSeconds % 3600;
      seconds = secondsInHour % 60;
      minutes = secondsInHour / 60;
      hours   = totalSeconds < 3600 ? 0 : totalSeconds / 3600;
    }

    //---------------------------------------------------------------------------
    // Static

    static iTimer() {
      // The first tick runs five seconds after the type is first used. From then on UpdateAll
      // schedules itself.
      Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(5), UpdateAll);
    }

    /// <summary>
    /// Runs once per tick. It works out whole elapsed seconds, schedules the next tick, derives the
    /// take-off and on-ground flags, and updates each timer. It then refreshes the instruments and
    /// the list form if any timer reported a change, and reassigns instrument slots.
    /// </summary>
    public static void UpdateAll() {
      s_UpdateCount++;

      // With no previous tick, the raw difference would be the whole application uptime, so the
      // first tick is counted as exactly 1000 ms instead.
      var firstRun = s_TimeOfLastUpdate.Milliseconds == 0;

      var elapsedMsec = (int)(Time.ApplicationTime.Milliseconds - s_TimeOfLastUpdate.Milliseconds);
      s_TimeOfLastUpdate = Time.ApplicationTime;

      if (firstRun) elapsedMsec = 1000;

      int count1Sec = elapsedMsec + s_LastUpdateRemainder_msec;

      // Rounds to the nearest second and keeps the error. 1040 ms gives 1 second with a 40 ms
      // remainder and a 960 ms wait; 1600 ms gives 2 seconds with a remainder of -400 and a 1400
      // ms wait. The carried remainder keeps the long-run count close to real time.
      int elapsedSec = (int)Math.Round(count1Sec * 0.001f);

      int remainder = count1Sec - 1000 * elapsedSec;
      s_LastUpdateRemainder_msec = remainder;

      Time timeToNext = Time.FromMilliseconds(1000 - remainder);
      // The next tick is scheduled before any timer is touched, so the chain is already queued
      // even if processing the timers below throws.
      Platform.Instance.ExecuteDelayedAction(timeToNext, UpdateAll);

      var flightPhase          = FlightPhaseManager.Instance.CurrentPhase;
      // True only while the remembered phase is still OnGround and the current phase is above
      // Taxi.
      var isStartingTakeOffNow = s_LastFlightPhase == FlightPhase.OnGround && flightPhase > FlightPhase.Taxi;
      // True when both the current and the remembered phase are at or below Taxi. It is passed to
      // _Update as the on-ground flag.
      var isLandingNow         = flightPhase <= FlightPhase.Taxi && s_LastFlightPhase <= FlightPhase.Taxi;

      if (flightPhase >= FlightPhase.Taxi) s_LastFlightPhase = flightPhase;

      bool followingListChanged = false;

      foreach (var timer in Timers) {
        bool isCurrentlyPausedOnGround;

        // Uses |= rather than a short-circuit test so that every timer is updated even after one
        // has already reported a change.
        followingListChanged |= timer._Update(elapsedSec, isStartingTakeOffNow, isLandingNow, out isCurrentlyPausedOnGround);

        timer.IsCurrentlyPausedOnGround = isCurrentlyPausedOnGround;
      }

      // Both refreshes run only when at least one timer's _Update returned true. Manual timers
      // that are reset, and paused timers that stay paused, return false.
      if (followingListChanged) {
        Instrument.OnTimersUpdated();
        ListForm.OnTimersUpdated();
      }

      // Runs on every tick whether or not anything changed, so slot assignments follow
      // SecondsRemaining as it counts down.
      UpdateTimersToShow();
    }

    /// <summary>
    /// The state checks run in sequence, so one call can chain transitions. A reset take-off timer
    /// starts and counts down in the same tick; an expired take-off timer restarts and counts down;
    /// a paused ground-pausing timer resumes at take-off and counts down. Returns false only for a
    /// manual reset timer or a paused timer that stays paused.
    /// </summary>
    private bool _Update(int secondsElapsed, bool isTakeOff, bool isOnGround, out bool isCurrentlyPausedOnGround) {
      isCurrentlyPausedOnGround = false;

      // A reset OnTakeOff timer outside take-off matches none of the branches below and returns
      // true.
      if (State == _State.Reset) {
        if (StartTrigger == _StartTrigger.Manual) return false;

        if (isTakeOff) Start();
      }

      // An expired timer refreshes its text every tick so the "(-m:ss)" overrun keeps growing, and
      // it stays expired unless take-off restarts it.
      if (State == _State.Expired) {
        _UpdateDisplayText();

        if (isTakeOff && StartTrigger == _StartTrigger.OnTakeOff)
          Restart();  // Restarts Expired timer needed on 'OnTakeOff'
        else
          return true;
      }

      // Any paused timer that has IsPausedOnGround set resumes at take-off, whether it was paused
      // by the user or by an acknowledged expiry.
      if (State == _State.Paused) {
        if (IsPausedOnGround & isTakeOff)
          Start(); // Resume from Paused state

        else
          return false;
      }

      if (State == _State.Running) {
        // Pausing on the ground leaves State as Running and skips the countdown; the out flag
        // tells UpdateAll to mark the timer.
        if (IsPausedOnGround & isOnGround) {
          isCurrentlyPausedOnGround = true;
          return true;
        }

        // The step is usually 1 but can be 0 or 2 after a rounding correction. With 1 second left
        // and a 2-second step the count reaches -1.
        SecondsRemaining -= secondsElapsed;

        _UpdateDisplayText();

        // Expiry is detected at zero or below, so a count that jumped past zero still expires on
        // this tick.
        if (SecondsRemaining <= 0) OnExpired();
      }

      return true;
    }

    /// <summary>
    /// Restores the full duration and clears acknowledgement and ground-pause flags. An active
    /// expiry popup is made stale so it does not outlive the expiry.
    /// </summary>
    public void Reset() {
      State = _State.Reset;
      SecondsRemaining = DurationSeconds;
      WasExpirationAcknowledged = false;
      IsCurrentlyPausedOnGround = false;
      _UpdateDisplayText();

      if (ExpirationAlert.IsActive)
        ExpirationAlert.OnStale();
    }

    /// <summary>
    /// Changes only the state. SecondsRemaining is kept, so a resume continues from the paused
    /// count and a start from Reset begins at the full duration.
    /// </summary>
    public void Start() {
      State = _State.Running;
    }

    /// <summary>
    /// Clears the ground-pause flag, because a paused timer is no longer counting and should not
    /// show the "G" marker.
    /// </summary>
    public void Pause() {
      State = _State.Paused;
      IsCurrentlyPausedOnGround = false;
      _UpdateDisplayText();
    }

    /// <summary>
    /// Reset runs before Start so the count goes back to DurationSeconds before running begins.
    /// </summary>
    public void Restart() {
      Reset();
      Start();
    }

    /// <summary>
    /// Reached from Alert.OnAcknowledgedChanged. It acts only once per expiry.
    /// </summary>
    public void OnExpirationAcknowledged() {
      if (IsExpired && !WasExpirationAcknowledged) {
        WasExpirationAcknowledged = true;

        // RunOnce timers are paused, not reset, so they stay Paused with SecondsRemaining at zero
        // or below. The instrument and form buttons offer "Restart" for that case.
        if (this.RestartMode == _RestartMode.RestartOnAcknowledged)
          Restart();
        else
          Pause();

        ListForm.OnTimerExpiredOrAcknowledged(this);
      }
    }

    /// <summary>
    /// Plays a sound, records the expiry time that the "(-m:ss)" text counts from, switches to
    /// Expired and flags the alert. The Updater sees the flag on its next severity pass.
    /// </summary>
    public void OnExpired() {
      AlertSounds.Instance.PlaySound(AlertSounds.SoundID.NewAlertInfo);

      LastExpirationTime = Time.ApplicationTime;
      WasExpirationAcknowledged = false;

      State = _State.Expired;
      ExpirationAlert.OnTimerExpired();

      ListForm.OnTimerExpiredOrAcknowledged(this);
    }

    /// <summary>
    /// Removes the timer from the shared list; the ListIndex values of the remaining timers are not
    /// renumbered here.
    /// </summary>
    public void OnDestroyed() {
      Timers.Remove(this);
    }

    /// <summary>
    /// Assigns timers to instrument slots in three steps. First, the earliest timer in Timers order
    /// claims each static slot. Next, each existing instrument with no static timer becomes a
    /// dynamic slot and adds one more nearest-to-expire timer to the candidate list, so two dynamic
    /// instruments get the two soonest timers. Finally, the dynamic and bound passes bind the
    /// instruments, and the slot table is copied to Instrument.StaticBindings.
    /// </summary>
    public static void UpdateTimersToShow() {
      s_NextDynamicTimersToShow.Clear();
      s_DynamicInstrumentsShown.Clear();
      s_BoundInstrumentsShown.Clear();

      // Cleared on each pass so a timer that lost or changed its binding does not keep its old
      // slot.
      for (int i = 0; i < MaxInstruments; i++) s_StaticInstrumentBindings[i] = null;

      foreach (var tmr in Timers) {
        if (tmr.HasStaticBinding && s_StaticInstrumentBindings[tmr.StaticInstrumentBindingIndex] == null) {
          s_StaticInstrumentBindings[tmr.StaticInstrumentBindingIndex] = tmr;
        }
      }

      // A slot whose instrument is missing from the layout has its published binding cleared here;
      // the copy at the end then rewrites it from the slot table.
      for (int i = 0; i < MaxInstruments; i++) {
        var inst = Instrument.s_Instances[i];

        if (inst != null) {
          if (s_StaticInstrumentBindings[i] != null)
            s_BoundInstrumentsShown.Add(inst);

          else {
            s_DynamicInstrumentsShown.Add(inst);
            // The list grows on each call, and each call skips timers already in it, so every
            // dynamic instrument gets a different timer.
            _FindNextDynamicTimerToExpire(s_NextDynamicTimersToShow);
          }
        }
        else
          Instrument.StaticBindings[i] = null;
      }

      // The dynamic pass runs first. The bound pass can then replace slot owners in
      // s_StaticInstrumentBindings before the final copy.
      _UpdateDynamicTimersToShow();
      _UpdateBoundsTimersToShow();

      for (int i = 0; i < MaxInstruments; i++) Instrument.StaticBindings[i] = s_StaticInstrumentBindings[i];
    }

    /// <summary>
    /// For each statically bound timer in list order, the first timer that reaches a slot takes it.
    /// A later timer replaces it only if the earlier one is Reset and either the later one is not
    /// Reset, or both are Reset and only the later one has AlwaysShowStaticInstrument set. A timer
    /// that loses the tie is left with a null BoundInstrument.
    /// </summary>
    private static void _UpdateBoundsTimersToShow() {
      var updatedsIndexes = new List<int>(MaxInstruments);

      foreach (var tmr in Timers) {
        if (tmr.HasStaticBinding) {
          int    idx  = tmr.StaticInstrumentBindingIndex;
          // Null when the bound slot's instrument is not in the current layout; the timer then
          // keeps no BoundInstrument.
          var inst = Instrument.s_Instances[idx];

          // Sometimes, more than one timer will be bound to the same instrument
          // (for instance, if the timer was re-bound to another instrument without first resetting).
          // In this case, we need to make sure the timers are sorted such
          // that the timer that is NOT reset is prefered over the one that is Reset.
          if (inst != null && inst.Timer != null && updatedsIndexes.Contains(idx) ) {
            if (!inst.Timer.IsReset) // Don't overwrite timer if it has already been active.
              inst = null;
            else if (tmr.IsReset && (!tmr.AlwaysShowStaticInstrument || inst.Timer.AlwaysShowStaticInstrument))
              inst = null;  // Leave the existing one in place..
          }

          // Marks the slot as claimed on this pass, including when its instrument is absent, so
          // the tie-break above only compares timers from the same pass.
          if (!updatedsIndexes.Contains(idx)) updatedsIndexes.Add(idx);

          tmr.BoundInstrument = inst;
          if (inst != null) {
            s_StaticInstrumentBindings[idx] = tmr;
            inst.Timer                   = tmr;
          }
        }
      }
    }

    /// <summary>
    /// Compares the candidate list with the current one by count and membership only. If the same
    /// timers are present in a different order, the old order is kept, so timers do not swap
    /// instruments when their remaining times cross. Timers are then handed out to the dynamic
    /// instruments in order, and extra instruments get null and show "---".
    /// </summary>
    private static void _UpdateDynamicTimersToShow() {
      // See if the lists are identical; if so, there's no need to change anything.
      bool areListsIdentical = s_DynamicTimersToShow.Count == s_NextDynamicTimersToShow.Count;
      if (areListsIdentical) {
        foreach (var tmr in s_NextDynamicTimersToShow) {
          if (!s_DynamicTimersToShow.Contains(tmr)) {
            areListsIdentical = false;
            break;
          }
        }
      }

      if (!areListsIdentical) {
        s_DynamicTimersToShow.Clear();
        s_DynamicTimersToShow.AddRange(s_NextDynamicTimersToShow);
      }

      // Cleared after use so the next UpdateTimersToShow starts from an empty candidate list.
      s_NextDynamicTimersToShow.Clear();
      int i = 0;
      foreach (var inst in s_DynamicInstrumentsShown) {
        if (i < s_DynamicTimersToShow.Count) {
          var tmr = s_DynamicTimersToShow[i++];
          tmr.BoundInstrument = inst;
          inst.Timer         = tmr;
        } else {
          inst.Timer = null;
        }
      }
    }

    /// <summary>
    /// Adds at most one timer to timersShown, ignoring statically bound timers and those already
    /// chosen. The first choice is the active timer with the least SecondsRemaining; expired timers
    /// sit at zero or below, so they beat running ones. Otherwise it takes the non-reset,
    /// non-paused inactive timer with the least remaining, which can only be a running timer paused
    /// on the ground. Ties keep the earlier timer because the test is strict.
    /// </summary>
    private static void _FindNextDynamicTimerToExpire(List<iTimer> timersShown) {
      iTimer tmrToShow  = null;
      iTimer tmrInactive = null;

      foreach (var tmr in Timers) {
        if (tmr.HasStaticBinding || timersShown.Contains(tmr)) continue;

        if (tmr.IsActive) {
          if (tmrToShow == null || tmr.SecondsRemaining < tmrToShow.SecondsRemaining) {
            tmrToShow = tmr;
          }
        }
        else if (!tmr.IsReset && !tmr.IsPaused) {
          // Ruling out Reset and Paused here leaves only Running timers that are currently paused
          // on the ground, since Expired and other Running timers count as active.
          if (tmrInactive == null || tmr.SecondsRemaining < tmrInactive.SecondsRemaining) {
            tmrInactive = tmr;
          }
        }
      }

      // If no timer qualifies, nothing is added, so this instrument and any later dynamic
      // instrument get a null timer.
      if (tmrToShow     == null) tmrToShow     = tmrInactive;
      if (tmrToShow != null) timersShown.Add(tmrToShow);
    }

    public static void GuiCollapseAll() {
      foreach (var tmr in Timers) {
        tmr.IsExpandedInGui = false;
      }
    }

    /// <summary>
    /// Does nothing while a list form instance exists. The form is created on the next tick, and
    /// timerToExpand is opened expanded.
    /// </summary>
    public static void ShowListForm(iTimer timerToExpand = null) {
      if (ListForm.Instance != null) return;

      Platform.Instance.ExecuteOnNextTick(() => {
        var form = new ListForm(timerToExpand);
        form.Show();
      });
    }

    /// <summary>
    /// Builds the '~'-prefixed records for every timer and saves the settings only when the string
    /// differs from the stored one, so unchanged edits cause no save. If any step throws, the
    /// stored string is emptied after logging.
    /// </summary>
    public static void OnTimerChanged() {
      try {
        // The builder is static and reused, so it is cleared before each serialization.
        _sb.Length = 0;

        foreach (var tmr in Timers) {
          var timerStr = tmr._SerializeToString();
          _sb.Append('~');
          _sb.Append(timerStr);
        }

        var serializedTimers = _sb.ToString();
        if (SerializedTimers != serializedTimers) {
          SerializedTimers = serializedTimers;
          CurrentState.Settings.Save();
        }
      }
      catch (Exception ex) {
        Log.Error("LoadTimers() - failed: {0}, {1}", _sb.ToString(), ex);
        SerializedTimers = "";
      }
    }

    /// <summary>
    /// Clears the list first, so timers that fail to parse are lost rather than kept from a
    /// previous load. ListIndex counts only the timers that parsed, so indexes stay consecutive.
    /// </summary>
    public static void LoadTimers() {
      Timers.Clear();

      try {
        if (!string.IsNullOrEmpty(SerializedTimers)) {
          // For "~A|60|0|0|False~B|120|1|1|True" the split gives "", "A|..." and "B|...", so the
          // loop starts at 1 to skip the empty leading element.
          var tmrStrs = SerializedTimers.Split('~');
          for (int i = 1; i < tmrStrs.Length; i++) {
            var tmr = _DeserializeFromString(tmrStrs[i]);
            if (tmr != null) {
              tmr.ListIndex = Timers.Count;
              Timers.Add(tmr);
            }
          }
        }
      }
      catch (Exception ex) {
        Log.Error("LoadTimers() - failed: {0}, {1}", SerializedTimers, ex);
      }
    }

    /// <summary>
    /// Five fields: name, duration in seconds, start trigger and restart mode as integers, and the
    /// pause-on-ground flag. Static bindings add the slot and the always-show flag, e.g.
    /// "Oxygen|1800|0|0|True|2|True". Booleans are written as "True" or "False", which bool.Parse
    /// reads back.
    /// </summary>
    private string _SerializeToString() {
      if (HasStaticBinding)
        return Name + "|" + DurationSeconds + "|" + ((int)StartTrigger) + "|" + ((int)RestartMode) + "|" + IsPausedOnGround + "|" +
               StaticInstrumentBindingIndex + "|" + AlwaysShowStaticInstrument;

      return Name + "|" + DurationSeconds + "|" + ((int)StartTrigger) + "|" + ((int)RestartMode) + "|" + (IsPausedOnGround);
    }

    /// <summary>
    /// Fields 0 to 4 are required. Any record longer than five fields must also have field 6. Every
    /// parse or index error is logged and gives null, which LoadTimers skips. Only configuration is
    /// restored; the constructor leaves each loaded timer Reset with its full duration.
    /// </summary>
    private static iTimer _DeserializeFromString(string line) {
      try {
        var fields = line.Split('|');
        int dur    = int.Parse(fields[1]);

        var timer = new iTimer(fields[0], dur);
        timer.StartTrigger                     = (_StartTrigger)int.Parse(fields[2]);
        timer.RestartMode                      = (_RestartMode)int.Parse(fields[3]);
        timer.IsPausedOnGround                  = bool.Parse(fields[4]);

        if (fields.Length > 5) {
          timer.StaticInstrumentBindingIndex = int.Parse(fields[5]);
          timer.AlwaysShowStaticInstrument   = bool.Parse(fields[6]);
        }

        return timer;
      }
      catch (Exception ex) {
        Log.Error("Timer.DeserializeFromString() - failed: {0}, {1}", line, ex);
      }

      return null;
    }

    //===============================================================================================
    public class Alert : Alerting.Alert {
      /// <summary>
      /// Back-reference used for text, for the expiry state check and for restarting the timer when
      /// the alert goes stale.
      /// </summary>
      public iTimer Timer;

      /// <summary>
      /// No alert item is passed to the base; this alert is owned by its timer and does not come
      /// from the Updater's item lists.
      /// </summary>
      public Alert(iTimer timer) : base(null, AlertType.Timer) {
        Timer = timer;
      }

      public override string ToString() {
        return "TimerAlert[" + Timer.Name + "]";
      }

      /// <summary>
      /// Only sets a flag. OnDetermineSeverity compares it with _wasExpired to notice the new
      /// expiry.
      /// </summary>
      public void OnTimerExpired() {
        _isExpired = true;
      }

      public override bool CanBeInhibited => false;

      private const WarningMode _visualResponse = WarningMode.PopUp;

      private static StringBuilder _sb = new StringBuilder(1000);

      public override WarningMode GetVisualResponse => _visualResponse;

      /// <summary>
      /// Time.Zero means no stale deadline is set; the alert then stays at Inform for as long as it
      /// is active.
      /// </summary>
      private Time _timeToBecomeStale = Time.Zero;
      private bool _isExpired;
      private bool _wasExpired;

      /// <summary>
      /// On a new expiry it clears the deadline and returns Inform, so the popup appears at once.
      /// On later passes _isExpired follows Timer.IsExpired, so a restart or pause turns it false
      /// and the next pass counts that as a change. Once acknowledgement has set a deadline and
      /// that deadline passes, the alert goes stale, a RestartOnAcknowledged timer still expired is
      /// restarted, and Ignore is returned. Otherwise an active alert stays at Inform.
      /// </summary>
      protected override AlertSeverity OnDetermineSeverity(ref int priorityBoost) {
        bool isExpirationNew = _isExpired != _wasExpired;

        if (isExpirationNew) {
          _wasExpired = _isExpired;

          if (_isExpired) {
            _timeToBecomeStale = Time.Zero;
            return AlertSeverity.Inform;
          }

          // When expiry ends, the deadline can only move earlier, and a Zero deadline stays Zero
          // because Zero is never later. With a 5-second deadline set and 1200 seconds remaining,
          // the candidate is 1190 seconds away and is ignored. With 12 seconds remaining, the
          // candidate is 2 seconds away and replaces it.
          var timeToBecomeStale = Time.ApplicationTime + Time.FromSeconds(Timer.SecondsRemaining - 10);
          if (_timeToBecomeStale > timeToBecomeStale)
            _timeToBecomeStale = timeToBecomeStale;
        }

        if (_isExpired) {
          _isExpired = Timer.IsExpired;

          if (isExpirationNew)
            return AlertSeverity.Inform; // So it popups immediately, ahead of other popups.
        }

        if (IsActive) {
          // A zero deadline never goes stale by time; it only ends through Reset or another
          // OnStale call.
          if (_timeToBecomeStale.Milliseconds != 0 && Time.ApplicationTime > _timeToBecomeStale) {
            _timeToBecomeStale = Time.Zero;
            OnStale();

            if (Timer.RestartMode == _RestartMode.RestartOnAcknowledged && Timer.IsExpired)
              Timer.Restart();

            return AlertSeverity.Ignore;
          }

          return AlertSeverity.Inform;
        }

        return AlertSeverity.Ignore;
      }



      /// <summary>
      /// Acknowledgement gives the popup five more seconds before OnDetermineSeverity makes it
      /// stale. The timer then restarts or pauses according to its RestartMode.
      /// </summary>
      protected override void OnAcknowledgedChanged() {
        if (IsAcknowledged) {
          _timeToBecomeStale = Time.ApplicationTime + Time.FromSeconds(5);

          Timer.OnExpirationAcknowledged();
        }

        base.OnAcknowledgedChanged();
      }


      /// <summary>
      /// For example "'Oxygen' - Expired (-0:42)", using the same overrun count as the timer's
      /// display text.
      /// </summary>
      public override string GetHeaderText() {
        var timeStr = iTimer.GetDisplayText(Timer.GetSecondsSinceExpiration());
        return "'" + Timer.Name + "' - Expired (-" + timeStr + ")";
      }

      /// <summary>
      /// The builder is static and shared by every timer alert, so it is cleared before each call
      /// and its contents are copied into the returned string.
      /// </summary>
      protected override string _GetDetailedText() {
        if (Timer == null) return "No information for Timer.";

        _sb.Length = 0;

        _sb.AppendLine("'" + Timer.Name + "' - Timer Expired.");
        _sb.AppendLine();

        _sb.AppendLine("  - Duration: " + GetDisplayText(Timer.DurationSeconds));

        if (Timer.StartTrigger == _StartTrigger.Manual)
          _sb.AppendLine("  - Started Manually");
        else
          _sb.AppendLine("  - Started automatically on Take off");

        switch (Timer.RestartMode) {
          case _RestartMode.RunOnce:
            _sb.AppendLine("  - Restarts Manually");
            break;

          case _RestartMode.RestartOnAcknowledged:
            _sb.AppendLine("  - Restarts when Acknowledged");
            break;
        }


        if (Timer.IsPausedOnGround) _sb.AppendLine("  - Paused when on Ground.");

        // Names the instrument only for a static binding whose instrument is currently in the
        // layout.
        if (Timer.HasStaticBinding && Timer.BoundInstrument != null) {
          _sb.AppendLine("  - Bound to Instrument: " + InstrumentInfo.GetNiceName(Timer.BoundInstrument.Info.Type));
        }

        return _sb.ToString();
      }

      /// <summary>
      /// Timer alerts are owned by their timers, so the item-based create and update hooks throw.
      /// UpdateActiveAlerts polls each timer's alert directly instead.
      /// </summary>
      public class Updater : AlertUpdater {
        public static Updater UpdaterInstance;

        public Updater() : base(AlertType.Timer, false) {
          UpdaterInstance = this;
        }

        protected override Alerting.Alert CreateNewAlert(object activeAlertItem, object context) {
          throw new Exception($"TimerAlert.Updater.CreateNewAlert() - should never be called: {activeAlertItem}, {context}");
        }

        protected override void UpdateAlert(Alerting.Alert baseAlert, IEquivalence alertItem, object context) {
          throw new Exception($"TimerAlert.Updater.UpdateAlert() - should never be called: {baseAlert}, {alertItem}");
        }

        /// <summary>
        /// Recomputes every timer's alert severity. An alert above Ignore is added to ActiveAlerts
        /// on a severity change and gets OnActive each pass; an alert that falls to Ignore is
        /// removed when its severity changes.
        /// </summary>
        protected override void UpdateActiveAlerts() {
          foreach (var tmr in Timers) {
            var tmrAlert = tmr.ExpirationAlert;

            var saveSeverity = tmrAlert.Severity;

            tmrAlert.DetermineSeverity();
            bool hasSeverityChanged = saveSeverity != tmrAlert.Severity;

            //---------------------------------------------------------------------
            // Ensure alert has active severity.

            if (tmrAlert.Severity > AlertSeverity.Ignore) {
              // Membership is checked only when the severity changed, so an alert whose severity
              // stays the same is not added again.
              if (hasSeverityChanged && !ActiveAlerts.Contains(tmrAlert)) {
                ActiveAlerts.Add(tmrAlert);
              }

              tmrAlert.OnActive(Time.Zero);
            }

            // Ensure ignored severity not in the active alerts list.
            else if (hasSeverityChanged && ActiveAlerts.Count > 0) {
              // Removal is tied to the severity change, so an alert that was already Ignore on the
              // previous pass is not looked up again.
              ActiveAlerts.Remove(tmrAlert);
            }
          }
        }
      }
    }

    /// <summary>
    /// A timer instrument registers itself in the slot for its type and shows whatever timer
    /// UpdateTimersToShow assigned to its Timer field. Clicks open either the timer list form or a
    /// start, stop and reset menu.
    /// </summary>
    public class Instrument : InstrumentControl {
      /// <summary>
      /// One entry per slot. UpdateTimersToShow treats a null entry as an instrument missing from
      /// the layout.
      /// </summary>
      internal static Instrument[] s_Instances = new Instrument[MaxInstruments];
      /// <summary>
      /// Published copy of the slot table, written at the end of each UpdateTimersToShow pass.
      /// </summary>
      public static iTimer[]         StaticBindings = new iTimer[MaxInstruments];

      private InstrumentType _instType;
      public iTimer              Timer;

      /// <summary>
      /// Remembered so that _ResetTimer can reopen the menu where it was last shown.
      /// </summary>
      private Point _lastMenuPosition;

      public bool AlwaysShowNextExpiration = true;

      public Instrument(InstrumentType instType) {
        _instType = instType;
        _UpdateInstance();
      }

      /// <summary>
      /// The last instrument of a type to be constructed or asked for IsRelevant owns the slot.
      /// Calling this from IsRelevant lets a recreated instrument take the slot back.
      /// </summary>
      private void _UpdateInstance() {
        if (!ReferenceEquals(s_Instances[_TypeIndex], this))
          s_Instances[_TypeIndex] = this;
      }

      public static void ClearInstances() {
        for (int i = 0; i < MaxInstruments; i++) s_Instances[i] = null;
      }

      /// <summary>
      /// Reassigns timers and marks each existing instrument dirty so it redraws with its new timer
      /// and text.
      /// </summary>
      public static void OnTimersUpdated() {
        foreach (var instance in s_Instances) {
          if (instance != null) {
            UpdateTimersToShow();
            instance.IsDirty = true;
          }
        }
      }

      public override void InitializeControl() {
        this.ShowOptions =  _ShowOptions ;
        base.InitializeControl();
      }

      /// <summary>
      /// The first item passes a null timer, which _BindToTimer treats as a return to dynamic
      /// binding. The radio mark follows the instrument's current timer.
      /// </summary>
      private void _ShowOptions(Point mouseLoc) {
        var menu = new PopupMenu("Timer Binding Options", Coordinate.Null, mouseLoc);

        menu.AddItem<iTimer>("DYNAMIC BINDING (Default)", menu.RadioImage(Timer == null), null, _BindToTimer);
        if (Timer == null) menu.HighlightLastItem();

        foreach (var tmr in Timers) {
          var isChk     = ReferenceEquals(tmr, Timer);
          menu.AddItem("Bind to '" + tmr.Name + "'", menu.RadioImage(isChk), tmr, _BindToTimer );

          if (isChk) menu.HighlightLastItem();
        }


        //------------------------------------------
        menu.AddItem("Show Timers Form", "Timer",  _ShowForm);

        menu.Show();
      }

      /// <summary>
      /// Timer #1 may only bind dynamically, so any specific timer is refused there with a message.
      /// Otherwise the previous timer is unbound with slot -1, and the new one gets this
      /// instrument's slot; Timer3 gives slot 2.
      /// </summary>
      private void _BindToTimer(Coordinate coord, Point mouseLoc, iTimer timer) {
        if (_instType == InstrumentType.Timer1 && timer != null) {
          iMessageBox.ShowModal(null, "Timer #1 is a special type of count down timer, for which Dynamic Binding is the only permitted option.\n\nThis timer will always be shown, and will always dynamicaly bind itself to the first running unbound timer.\n\nYou can only assign specific Timer Bindings for Timers #2-#5.",
            "Timer #1 - Special Behavior", iMessageBox.Buttons.OK);
          return;
        }

        if (this.Timer != null) {
          this.Timer.BoundInstrument           = null;
          this.Timer.StaticInstrumentBindingIndex = -1;
        }

        this.Timer = timer;

        if (this.Timer != null) {
          timer.BoundInstrument                   = this;
          var index                            = (int)_instType - (int)InstrumentType.Timer1;
          timer.StaticInstrumentBindingIndex = index;
        }
      }

      //==============================================
      private int _TypeIndex => (int)_instType - (int)InstrumentType.Timer1;



      /// <summary>
      /// With no timer the instrument shows "---". The ground-pause marker "G" is checked before
      /// the user-pause marker "p".
      /// </summary>
      public override void GetInstrumentText(ref string text, ref string subText) {
        text = (Timer == null) ? "---" : Timer.DisplayText;

        if (Timer != null) {
          if (Timer.IsCurrentlyPausedOnGround) subText = "G";
          else if (Timer.IsPaused) subText = "p";
        }
      }

      /// <summary>
      /// Flickers from 10 seconds remaining down to expiry and beyond, since Expired is not
      /// excluded and its count is zero or below. Paused and reset timers never flicker.
      /// </summary>
      protected override bool _IsFlickering() {
        if (Timer == null || Timer.SecondsRemaining > 10 || Timer.IsPaused || Timer.IsReset) return false;

        return true;
      }

      public override string InstrumentName => Info == null ? "Timer" : Info.NiceName;

      public override string LabelText {
        get {
          // Shows the 1-based slot number, e.g. "<Timer #3>" for slot 2. Slot 0 shows the plain
          // label unless the instrument layout is in configuration mode.
          if (Timer == null) return _TypeIndex > 0 || CurrentState.InstConfigMode  ? "<Timer #" + (_TypeIndex + 1) + ">" : "<Timer>";
          return Timer.Name;
        }
      }

      /// <summary>
      /// Slot 0 is always shown. The other slots appear only when a timer is assigned and it is
      /// either not Reset or set to always show its instrument.
      /// </summary>
      public override bool IsRelevant {
        get {
          _UpdateInstance();

          if (_TypeIndex == 0) return true;

          if (Timers.Count == 0) return false;

          if (Timer == null) return false;

          if (!Timer.IsReset || Timer.AlwaysShowStaticInstrument) return true;

          return false;
        }
      }

      /// <summary>
      /// Timers without a static binding, and empty instruments, open the list form instead. A
      /// statically bound timer gets a menu whose items depend on its state.
      /// </summary>
      public override void OnClick(string reason, MapControl mapControl, int x, int y) {
        base.OnClick(reason, mapControl, x, y);

        // We will only support this Binding Options for the secondary instruments..
        // Timer #1 is always dynamically bound.
        if (Timer == null || Timer.IsDynamicallyBound) {
          ShowListForm(Timer);
          return;
        }


        var menu = new PopupMenu("Timer Option: " + Timer.Name, Coordinate.Null, new Point(x, y));
        _lastMenuPosition = new Point(x, y);

        if (Timer.IsReset) {
          menu.AddItem("Start", "Play", _StartTimer);
        }
        else if (Timer.IsExpired || Timer.SecondsRemaining <= 0) {
          menu.AddItem("Restart", "Play", _RestartTimer);
          menu.AddItem("Reset",   "Reset", _ResetTimer    );
        }
        else if (Timer.IsPaused) {
          menu.AddItem("Resume",  "Play", _StartTimer);
          menu.AddItem("Reset",   "Reset", _ResetTimer    );
        }
        else if (Timer.IsRunning) {
          menu.AddItem("Stop",  "Pause", _StopTimer);
          menu.AddItem("Reset",   "Reset", _ResetTimer    );
        }

        menu.AddItem("Show Timers Form", "Timer",  _ShowForm);

        menu.HighlightLastItem();
        menu.Show();
      }

      private void _ShowForm (Coordinate coord, Point mouseLoc, object tag) {
        ShowListForm(Timer);
      }

      private void _StartTimer(Coordinate coord, Point mouseLoc, object tag) {
        Timer.Start();
      }

      private void _StopTimer(Coordinate coord, Point mouseLoc, object tag) {
        Timer.Pause();
      }
      /// <summary>
      /// Reopening the menu after the reset shows the state-dependent items again, now offering
      /// "Start".
      /// </summary>
      private void _ResetTimer(Coordinate coord, Point mouseLoc, object tag) {
        Timer.Reset();
        this.OnClick("OnReset", this, _lastMenuPosition.X, _lastMenuPosition.Y);
      }

      private void _RestartTimer(Coordinate coord, Point mouseLoc, object tag) {
        Timer.Restart();
      }

      /// <summary>
      /// Always clickable; assignments are ignored.
      /// </summary>
      public override bool Clickable { get => true; set {} }

      /// <summary>
      /// Slot -1 is mapped to 0, so a dynamic timer counts as having an instrument when Timer #1 is
      /// present.
      /// </summary>
      public static bool IsTimerInstrumentInCurrentLayout(int instrBinding) {
        if (instrBinding < 0) instrBinding = 0; // Dynamic Binding for index == -1

        foreach (var inst in Instrument.s_Instances) {
          if (inst != null && inst._TypeIndex == instrBinding) return true;
        }

        return false;
      }
    }

    /// <summary>
    /// A modal h/m/s editor. For a started timer it changes SecondsRemaining only; otherwise it
    /// sets both DurationSeconds and SecondsRemaining. A numeric on-screen keyboard feeds whichever
    /// text box has focus.
    /// </summary>
    public class SetDurationForm : lorriRo.Forms.iForm {
      public static SetDurationForm Instance { get; private set; }

      public iTimer Timer;

      private bool _isNewTimer;

      private Controls.iButton _btnCloseForm;
      private Controls.iButton _btnCancel;

      private Controls.iTextBox _hoursTextbox;
      private Controls.iTextBox _minutesTextbox;
      private Controls.iTextBox _secondsTextbox;

      private string _initialHoursStr;
      private string _initialMinutesStr;

      private Controls.iTextBox _prevFocus;
      private Controls.iTextBox _lastTextBox;

      /// <summary>
      /// The static Instance is set here and points to the last form constructed.
      /// </summary>
      public SetDurationForm(IForm owner, iTimer timer, bool isNewTimer) : base(owner, true) {
        Timer       = timer;
        _isNewTimer = isNewTimer;
        Instance    = this;
        OnConstruct();
      }

      protected void OnConstruct() {
        int    keyboardHeight = Controls.Keyboard.CalculateHeight(5);
        var    buttonHeight   = Controls.iButton.StandardHeight;
        // Height is the title bar, 5 px, the keyboard, 10 px, the buttons and 10 px, stacked top
        // to bottom.
        var    formHeight     = TitlebarHeight + 5 + keyboardHeight + 10 + buttonHeight + 10;

        // The title tells the user which value will change: the remaining time for a started
        // timer, the duration otherwise.
        var ttl = Timer.IsStarted ? "Set Time Remaining: " : "Set Timer Duration: ";

        // Opens over the list form if it is open, otherwise where the list form was last placed.
        var loc = iTimer.ListForm.LastFormLocation;
        if (iTimer.ListForm.Instance != null)
          loc = iTimer.ListForm.Instance.Location;

        ConfigureMoveableDialog(loc.X, loc.Y, 475, formHeight, ttl + Timer.Name);

        var marginX = 10;
        int x1 = marginX;

        int nextY = _titleBar.Bottom + 5;

        _keyboardControl = this.AddControl(Controls.Keyboard.Create(new Rectangle(x1, nextY, 245, keyboardHeight), 5, iBrushes.Gray));
        _keyboardControl.TypedTextChanged += KeyboardControl_TypedTextChanged;
        // Keyboard input is capped at 3 characters here; KeyboardControl_TypedTextChanged trims it
        // further to each box's own MaxCharacters.
        _keyboardControl.MaxLength = 3;
        _keyboardControl.Visible = true;
        _keyboardControl.DoneOnEnterKey = true;
        _keyboardControl.OnDoneKey += OnDoneKey_Click;
        _keyboardControl.Configure(KeyboardMode.NumericOnly | KeyboardMode.ModeFlags.ShowDoneKey);

        _keyboardControl.FocusedTextBoxChanged += _keyboardControl_FocusedTextBoxChanged;

        //---------------------------------------------
        _hoursTextbox = _AddTextBox("Hours", ref nextY);
        // Hours allow 2 digits and minutes and seconds allow 3, so a value such as 90 minutes can
        // be typed directly.
        _hoursTextbox.MaxCharacters = 2;

        _minutesTextbox = _AddTextBox("Minutes", ref nextY);
        _minutesTextbox.MaxCharacters = 3;

        _secondsTextbox = _AddTextBox("Seconds", ref nextY);
        _secondsTextbox.MaxCharacters = 3;


        //---------------------------------------------------
        // BUTTONS
        var buttonWidth = (this.Width - 4 * marginX) / 2;

        x1 = marginX;
        nextY = _keyboardControl.Bottom + 10;
        _btnCancel = AddButton("Cancel", x1, nextY, buttonWidth, btnCancel_Click);

        // A new timer shows "Next >" because it goes on to be added to the list once a duration is
        // set.
        var btnTxt = _isNewTimer ? "Next >" : "Done";

        _btnCloseForm = AddButton(btnTxt, _btnCancel.Right + 2 * marginX, nextY, buttonWidth, btnCloseForm_Click);
        _btnCloseForm.Highlighted = true;

        BindForm();

        // Baselines are taken after BindForm fills the boxes, so only a real change to hours or
        // minutes clears the lower fields.
        _initialHoursStr   = _hoursTextbox.Text;
        _initialMinutesStr = _minutesTextbox.Text;

        _OnConstruct();
      }

      /// <summary>
      /// When focus leaves the hours or minutes box, its current text becomes the new baseline, so
      /// coming back without changing it does not clear the lower fields.
      /// </summary>
      private void _keyboardControl_FocusedTextBoxChanged(Controls.Keyboard obj) {
        if (_prevFocus != null) {
          if (ReferenceEquals(_prevFocus, _hoursTextbox))
            _initialHoursStr = _hoursTextbox.Text;
          else if (ReferenceEquals(_prevFocus, _minutesTextbox))
            _initialMinutesStr = _minutesTextbox.Text;
        }

        _prevFocus = obj.FocusedTextBox;
      }

      protected override void OnDoneKey_Click(Controls.Keyboard kb) {
        base.OnDoneKey_Click(kb);
        _OnDone();
      }

      /// <summary>
      /// Each new box becomes the NextTextBox of the previous one. The hours box is created while
      /// _hoursTextbox is still null, and the seconds box keeps the hours box as its next, giving
      /// the cycle hours, minutes, seconds, hours.
      /// </summary>
      private Controls.iTextBox _AddTextBox(string txt, ref int y) {
        var height = 43;
        var area   = new Rectangle(_keyboardControl.Right + 10, y, 90, height);

        var tb = this.AddControl(new Controls.iTextBox("", area, 5, iFonts.Tahoma13Bold));
        tb.IsClickable           = true;
        tb.MaxCharacters         = 2;
        tb.KeyboardMode          = KeyboardMode.NumericOnly | KeyboardMode.ModeFlags.ShowDoneKey;
        tb.NextTextBox           = _hoursTextbox;
        tb.PressSpaceToNext      = true;
        tb.DisplayTextForDoneKey = "Done";

        if (_lastTextBox != null) _lastTextBox.NextTextBox = tb;

        _lastTextBox = tb;

        // The caption label takes the rest of the row to the right of the box.
        area.X     = tb.Right + 10;
        area.Width = Width - area.X - 10;
        this.AddControl(new Controls.iLabel(txt, area, 0, iFonts.Tahoma13Bold));

        // Rows are 43 px high with a 6 px gap.
        y +=  (height + 6);
        return tb;
      }

      /// <summary>
      /// Zero components are left blank. 5400 seconds gives hours "1", minutes "30" and an empty
      /// seconds box. Focus goes to hours when there are hours, otherwise to minutes, and the
      /// keyboard buffer is loaded from that box.
      /// </summary>
      private void BindForm() {
        iTimer.ConvertSecondsToHMS(Timer.IsStarted ? Timer.SecondsRemaining : Timer.DurationSeconds, out int hrs, out int min, out int sec);

        _hoursTextbox.Text   = (hrs > 0) ? hrs.ToString() : "";
        _minutesTextbox.Text = (min > 0) ? min.ToString() : "";
        _secondsTextbox.Text = (sec > 0) ? sec.ToString() : "";

        if (_keyboardControl.FocusedTextBox == null)
          _keyboardControl.FocusedTextBox = (hrs > 0) ? _hoursTextbox : _minutesTextbox;

        _keyboardControl.TypedText = _keyboardControl.FocusedTextBox.Text;

        _btnCancel.Text = "Cancel";
      }

      /// <summary>
      /// Ignored until construction has finished, so the text set by BindForm does not count as an
      /// edit. A changed hours value clears minutes and seconds, and a changed minutes value clears
      /// seconds. Input longer than the box allows is cut, so "123" in the hours box becomes "12".
      /// </summary>
      private void KeyboardControl_TypedTextChanged() {
        if (_wasOnConstructCalled) {
          if (_keyboardControl.FocusedTextBox != null) {
            if (_keyboardControl.FocusedTextBox.Text != "") {
              if (ReferenceEquals(_keyboardControl.FocusedTextBox, _hoursTextbox) && _hoursTextbox.Text != _initialHoursStr) {
                _minutesTextbox.Text = "";
                _secondsTextbox.Text = "";
              } else if (ReferenceEquals(_keyboardControl.FocusedTextBox, _minutesTextbox) && _minutesTextbox.Text != _initialMinutesStr) {
                _secondsTextbox.Text = "";
              }
            }


            if (_keyboardControl.TypedText.Length > _keyboardControl.FocusedTextBox.MaxCharacters) {
              _keyboardControl.FocusedTextBox.Text = _keyboardControl.TypedText.Substring(0, _keyboardControl.FocusedTextBox.MaxCharacters);
              _keyboardControl.TypedText           = _keyboardControl.FocusedTextBox.Text;
            } else {
              _keyboardControl.FocusedTextBox.Text = _keyboardControl.TypedText;
            }
          }

          // Once an existing timer is edited, Cancel becomes "Reset", which restores the timer's
          // values instead of closing.
          if (!_isNewTimer)
            _btnCancel.Text = "Reset";

          DrawnPanel.Draw("Display KeyboardControl");
        }
      }

      /// <summary>
      /// A new timer has its duration set to 0 on cancel, which makes _SetNewTimerDuration discard
      /// it. For an existing timer, "Cancel" closes and "Reset" re-reads the values from the timer.
      /// </summary>
      private void btnCancel_Click(Controls.iControl btn, Point mouseLoc) {
        if (_isNewTimer || _btnCancel.Text == "Cancel") {
          if (_isNewTimer) Timer.DurationSeconds = 0;
          Close();
          return;
        }

        BindForm();
        DrawnPanel.Draw("ResetDuration");
      }

      private void btnCloseForm_Click(Controls.iControl btn, Point mouseLoc) {
        _OnDone();
      }

      /// <summary>
      /// Shared by the Done button and the keyboard's done key, so both apply the values and close
      /// with OK.
      /// </summary>
      private void _OnDone() {
        ApplyFormData();
        this.iDialogResult = lorriRo.iDialogResult.OK;
        Close();
      }

      /// <summary>
      /// Each field is clamped to 0..999 and combined; 1 h, 90 min and 0 s give 3600 + 5400 = 9000
      /// seconds. A total of zero changes nothing, so a new timer keeps duration 0 and is not
      /// added.
      /// </summary>
      private void ApplyFormData() {
        int hr  = _GetTimeComp(_hoursTextbox, 0, 999);
        int min = _GetTimeComp(_minutesTextbox, 0, 999);
        int sec = _GetTimeComp(_secondsTextbox, 0, 999);

        int totalSec = hr * 3600 + min * 60 + sec;

        if (totalSec >= 1) {
          Timer.SecondsRemaining = totalSec;
          // A started timer keeps its DurationSeconds, so a later restart uses the original
          // duration and not the edited remainder.
          if (!Timer.IsStarted) Timer.DurationSeconds = totalSec;
          Timer._UpdateDisplayText();
        }
      }

      private int _GetTimeComp(Controls.iTextBox textBox, int minValue, int maxValue) {
        var str = textBox.Text;
        // Starts at minValue, which is the result if Utilities.TryParse leaves the value
        // unchanged.
        int ret = minValue;

        Utilities.TryParse(str, ref ret);

        ret = MathUtil.Clamp(ret, minValue, maxValue);

        return ret;
      }

    }

    //--------------------------------------------------------------------------------
    // UI
    public class ListForm : Forms.iForm {
      /// <summary>
      /// Saved when the form is shown and when it closes, and used to place the next list form and
      /// the duration form.
      /// </summary>
      internal static Point LastFormLocation;

      /// <summary>
      /// Set in _OnShowing and cleared in _OnClosed only when it still points to this form.
      /// </summary>
      public static  ListForm Instance { get; private set; }

      private iTimer _timerToExpand;

      private Controls.iButton   _btnAdd;
      private Controls.iButton   _btnDelete;
      private Controls.iButton   _btnClose;

      private Controls.iPanel    _pnlOutline;

      private int      _formHeight;
      private int      _formWidth;
      private int      _scrollHeightReduction;

      /// <summary>
      /// Set in the static constructor: 45/32 px in the compact layout, 50/36 px otherwise.
      /// </summary>
      private static int _RowHeight;
      private static int _SubRowHeight;


      /// <summary>
      /// Pushed 1.1 seconds ahead on every refresh, so the 1.2-second form tick skips its refresh
      /// when UpdateAll has just refreshed the form.
      /// </summary>
      private Time _timeForNextDurationUpdate;
      /// <summary>
      /// Toggled at most once every 400 ms, and only when _UpdateDurations runs; it switches the
      /// thick and thin border pens.
      /// </summary>
      private bool _isFlickerOn;
      private Time _timeForNextFlicker;


      private static AlphaBitmap s_StartImage, s_StopImage, s_ResetImage, s_ResetImage_Disabled;
      private static iBrush s_TxtBG_Reset, s_TxtBG_Running, s_TxtBG_Paused, s_TxtBG_PausedOnGround, s_TxtBG_Expired;
      private static iPen s_TxtBorder_Reset, s_TxtBorder_Running, s_TxtBorder_RunningFlicker, s_TxtBorder_Paused, s_TxtBorder_PausedOnGround, s_TxtBorder_PausedOnGroundFlicker, s_TxtBorder_Expired,
                          s_TxtBorder_ExpiredFlicker, s_BtnBorder;

      /// <summary>
      /// Used to reopen the form with the same timer expanded when PopulateTimers has to close and
      /// reopen the form.
      /// </summary>
      private iTimer                       _lastTimerExpanded;
      /// <summary>
      /// Set by the option button handlers and read by the menu callbacks they open.
      /// </summary>
      private iTimer                       _editedTimer;
      private List<Controls.iTextBox> _durationBoxes = new List<Controls.iTextBox>();
      private Controls.iControl            _clickedButton;

      private static iTimer.ListForm.TimerConfig[] s_DefaultConfigs;

      /// <summary>
      /// Keeps the binding checkbox handler from running again while it changes the checkbox's
      /// Checked state itself.
      /// </summary>
      private bool                   _isHandlingChkBindingChecked;
      private Controls.iCheckBox _chkBindingActive;

      /// <summary>
      /// Stops a second delayed prompt from opening while one add-instrument dialog is already
      /// showing.
      /// </summary>
      private bool _isEnsuringTimerInstrExists;

      /// <summary>
      /// Refreshes only a visible instance, so a form that exists but is hidden is not redrawn.
      /// </summary>
      public static void OnTimerExpiredOrAcknowledged(iTimer timer) {
        if (Instance != null && Instance.Visible) {
          // We don't want to refresh the display when it is showing but isn't open
          //  (otherwise a Close() can be called and the instance closed, not just hidden)
          var inst = Instance;

          inst.UpdateButtonsForTimer(timer);
          inst._UpdateDurations();
          inst.MainScrollPanel.Draw("TimerExpired");
        }
      }

      public static void OnTimersUpdated() {
        if (Instance != null && Instance.Visible) Instance.UpdateFormDurations();
      }

      public ListForm(iTimer timerToExpand) : base(null, true) {
        _timerToExpand = timerToExpand;
        OnConstruct();
      }

      /// <summary>
      /// The images are static and loaded once, then shared by every list form.
      /// </summary>
      private void _EnsureImagesLoaded() {
        if (s_StartImage != null) return;

        _LoadButtonImages("Play", false, out s_StartImage);
        _LoadButtonImages("Pause", false, out s_StopImage);
        _LoadButtonImages("Reset", false, out s_ResetImage);
        _LoadButtonImages("Reset", true, out s_ResetImage_Disabled);
      }

      /// <summary>
      /// Builds the paths ImagesDir + name, plus "_Disabled" when disabled, + ".png". The mask
      /// never takes the disabled suffix, so both variants of "Reset" use "Reset_mask.png".
      /// </summary>
      private void _LoadButtonImages(string name, bool isDisabled, out AlphaBitmap btnImg) {
        var file     = Constants.ImagesDir + name + (isDisabled ? "_Disabled" : "") + ".png";
        var fileMask = Constants.ImagesDir + name + "_mask.png";

        btnImg = new AlphaBitmap(file, fileMask);
      }

      /// <summary>
      /// Starts from 125 px and adds 60 px for the empty hint, or a height for each timer row. A
      /// collapsed row adds RowHeight + 9, so three collapsed rows in the normal layout give 125 +
      /// 3 × 59 = 302. An expanded row adds 5 sub-rows, or 6 with a static binding, plus 28. The
      /// result is capped at 640 px or the screen height, and the form is moved up if its bottom
      /// would go off screen.
      /// </summary>
      private int _GetFormHeight() {
        // TitlebarHeight + Controls.iButton.StandardHeight + 10
        int formHeight = 125;

        if (Timers.Count == 0) {
          formHeight += 60;
        }
        else {
          foreach (var tmr in Timers) {
            if (tmr.IsExpandedInGui) {
              formHeight += tmr.HasStaticBinding ? (6 * _SubRowHeight + 28) : (5 * _SubRowHeight + 28);
            }
            else {
              formHeight += (_RowHeight + 9);
            }
          }
        }

        var maxHeight = Math.Min(640, Constants.Height);
        if (formHeight > maxHeight) formHeight = maxHeight;

        // With Location at y 500, height 400 and a 768-px screen, the overflow is 132 px, so the
        // form moves up to y 368.
        int positionError = (Location.Y + formHeight - Constants.Height);
        if (positionError > 0)
          Location = new Point(Location.X, Location.Y - positionError);

        return formHeight;
      }

      /// <summary>
      /// Builds the scroll panel of timer rows and the Add, Delete and Close buttons, then starts a
      /// 1.2-second refresh tick. Only the requested timer starts expanded.
      /// </summary>
      protected void OnConstruct() {
        _EnsureImagesLoaded();

        GuiCollapseAll();
        if (_timerToExpand != null) _timerToExpand.IsExpandedInGui = true;
        _timerToExpand                                            = null;

        // With Location at the origin, _GetFormHeight cannot shift the form, because the height is
        // already capped at the screen height; ConfigureMoveableDialog then applies the saved
        // position.
        Location = new Point(0, 0);

        _formHeight = _GetFormHeight();
        _formWidth  = 480;
        var btnHeight = Controls.iButton.StandardHeight + 10;

        ConfigureMoveableDialog(LastFormLocation.X, LastFormLocation.Y, _formWidth, _formHeight, "Countdown Timers");
        int nextY = _titleBar.Bottom + 2;

        // Space kept for the title bar, the button row and a 10 px margin; the scroll panel takes
        // the rest of the height.
        _scrollHeightReduction = nextY + btnHeight + 10;
        MainScrollPanel        = new Controls.ScrollablePanel(this, 2, nextY, Width - 4 + 42, Height - _scrollHeightReduction);

        MainScrollPanel.AllowInitialVelocityForMissingScrollbar = true;

        MainScrollPanel.BackColor = iColors.Gray_Dark;

        _pnlOutline             = this.AddControl(new Controls.iPanel(new Rectangle(1, nextY - 1, Width - 2, MainScrollPanel.Height + 2)));
        _pnlOutline.BorderPen   = iPens.Black_Width2;

        //--------------------------------------------
        _AddTimers();

        //---------------------------------------------------------------------------------
        // BUTTONS
        nextY = MainScrollPanel.Bottom + 5;
        var rect  = new Rectangle(5, nextY, (Width - 20) / 3,  btnHeight);

        _btnAdd = this.AddControl(new Controls.iButton("Add\nTimer", rect));
        _btnAdd.Click += _btnAdd_Click;
        // Add is highlighted when there are no timers, and Close otherwise.
        _btnAdd.Highlighted = Timers.Count == 0;

        rect.X = rect.Right + 5;

        _btnDelete = this.AddControl(new Controls.iButton("Delete\nTimer", rect));
        _btnDelete.Click   += _btnDeleteTimer_Click;
        _btnDelete.Enabled =  Timers.Count > 0;

        rect.X = rect.Right + 5;

        _btnClose = this.AddControl(new Controls.iButton("Close", rect));
        _btnClose.Click       += _btnClose_Click;
        _btnClose.Highlighted =  !_btnAdd.Highlighted;

        //---------------------------------------------------------------------------------

        Controls.iControl.SetFontDependencies(_btnAdd, _btnDelete, _btnClose);

        base._OnConstruct();
        // Registers _OnTimerTick with a 1200 ms interval so the durations keep updating while the
        // form is open.
        AddTimer(true, 1200, _OnTimerTick);
      }

      private void _OnTimerTick(object sender, EventArgs args) {
        if (Time.ApplicationTime > _timeForNextDurationUpdate)
          _UpdateDurations();
      }

      /// <summary>
      /// Redraws the scroll panel only when a text, background or border actually changed.
      /// </summary>
      public void UpdateFormDurations() {
        if (_UpdateDurations() )
          MainScrollPanel.Draw("UpdateDurations");
      }

      // Returns true if anything changed; false if nothing changed.
      private bool _UpdateDurations() {
        // Toggles the flicker phase, which decides between the thick and thin border pens below.
        if (Time.ApplicationTime > _timeForNextFlicker) {
          _timeForNextFlicker = Time.ApplicationTime + Time.FromMilliseconds(400);
          _isFlickerOn        = !_isFlickerOn;
        }

        _timeForNextDurationUpdate = Time.ApplicationTime + Time.FromMilliseconds(1100);

        bool anyChanges = false;

        var _ = FlightPhaseManager.Instance.CurrentPhase;

        foreach (var durBox in _durationBoxes) {
          var tmr = durBox.Tag as iTimer;

          // Ground-paused running timers get a "-G" suffix, e.g. "12:30-G"; expired timers show
          // their overrun, e.g. "(-0:42)".
          var durationText = tmr.DisplayText;
          if (tmr.IsExpired) {
            var timeStr = GetDisplayText(tmr.GetSecondsSinceExpiration());
            durationText = "(-" + timeStr + ")";
          }
          else if (tmr.IsCurrentlyPausedOnGround) durationText += "-G";

          if (durBox.Text != durationText) {
            anyChanges    = true;
            durBox.Text = durationText;
          }

          //-----------------------------
          // Background colors

          if (tmr.IsRunning) {
            // Every state and flicker phase has its own pen object, so a pen change is enough to
            // notice a change of state.
            if (tmr.IsCurrentlyPausedOnGround)
              anyChanges |= _SetTxtBoxBG(durBox, s_TxtBG_PausedOnGround, _isFlickerOn ? s_TxtBorder_PausedOnGroundFlicker : s_TxtBorder_PausedOnGround);
            else
              anyChanges |= _SetTxtBoxBG(durBox, s_TxtBG_Running, _isFlickerOn ? s_TxtBorder_RunningFlicker : s_TxtBorder_Running);
          }
          else if (tmr.IsExpired)
            anyChanges |= _SetTxtBoxBG(durBox, s_TxtBG_Expired, _isFlickerOn ? s_TxtBorder_ExpiredFlicker : s_TxtBorder_Expired);
          else if (tmr.IsPaused) {
            anyChanges |= _SetTxtBoxBG(durBox, s_TxtBG_Paused, s_TxtBorder_Paused);
          }
          else anyChanges |= _SetTxtBoxBG(durBox, s_TxtBG_Reset, s_TxtBorder_Reset);
        }

        return anyChanges;
      }

      /// <summary>
      /// Compares pens by reference only. Each pen is always used with the same brush, so a
      /// matching pen means the background already matches, and nothing is marked changed.
      /// </summary>
      private bool _SetTxtBoxBG(Controls.iTextBox tb, iBrush bgBrush, iPen borderPen) {
        if (!ReferenceEquals(tb.OutlinePen, borderPen)) {
          tb.BackgroundBrush = bgBrush;
          tb.OutlinePen      = borderPen;
          return true;
        }

        return false;
      }

      /// <summary>
      /// With no timers it shows a hint label. Otherwise it rebuilds one row per timer, sets each
      /// row's buttons and fills in the current durations.
      /// </summary>
      private void _AddTimers() {
        if (Timers.Count == 0) {
          MainScrollPanel.AddControl(new Controls.iLabel("Tap 'Add Timer' to create your first timer.", new Rectangle(10, 10, Width - 20, 50), 0, iFonts.Tahoma13Bold, null, iColors.Red_Palest));
          return;
        }

        // Cleared before rebuilding so that _UpdateDurations only touches boxes that are still
        // shown.
        _durationBoxes.Clear();

        int nextY = 5;
        foreach (var tmr in Timers) {
          _AddTimerToScrollPanel(tmr, ref nextY);
          UpdateButtonsForTimer(tmr);
        }

        _UpdateDurations();
      }

      /// <summary>
      /// Each row is a panel holding the expand button, the name, the duration box, and start/stop
      /// and reset buttons. An expanded row adds option checkboxes below them. The panel frame is
      /// sized after its children exist, and y is advanced past the panel plus 4 px.
      /// </summary>
      private void _AddTimerToScrollPanel(iTimer timer, ref int y) {
        var scrollPanel  = MainScrollPanel;
        int nextY     = y;

        var outlinePnlFrame = new Rectangle(0, nextY - 2, MainScrollPanel.Width - 100, 100);

        //-----------------------------------------------------------------------------------------------------
        var panel = new Controls.iPanel(new Rectangle(0, 0, 10, 10));

        // "v" marks an expanded row and ">" a collapsed one. The expand button's Tag is the timer,
        // so _FindButtonsForTimer also finds it, but UpdateButtonsForTimer ignores it because of
        // its text.
        var expandTxt = timer.IsExpandedInGui ? "v" : ">";
        var area      = new Rectangle(3, 3, 28, _RowHeight);
        var expandBtn = panel.AddControl(new Controls.iButton(expandTxt, area));
        expandBtn.Font    = iFonts.Tahoma11;
        expandBtn.Tag     = timer;
        expandBtn.Click   += ExpandBtn_Click;
        expandBtn.Highlighted = timer.IsExpandedInGui;

        area.X     = area.Right + 1;
        area.Width = 145;
        Controls.iTextBox nameTxt = panel.AddControl(new Controls.iTextBox(timer.Name, area, 5, iFonts.Tahoma13BoldUnderlined));
        nameTxt.TextLineSpacing = 100f;
        nameTxt.IsClickable = true;

        nameTxt.Tag     = timer;
        nameTxt.Click   += NameTxt_Click;

        area.X     = area.Right;
        area.Width = 130;
        Controls.iTextBox durTxt = panel.AddControl(new Controls.iTextBox(timer.DisplayText, area, 5, iFonts.Tahoma14Bold));
        durTxt.TextLineSpacing = 999f;
        durTxt.IsClickable     = true;
        durTxt.Tag             = timer;
        durTxt.Click           += TimeTxt_Click;
        // The Tag carries the timer, so _UpdateDurations and TimeTxt_Click can find the timer from
        // the box alone.
        _durationBoxes.Add(durTxt);

        //----------------------------------------------------
        area.X     = area.Right + 3;
        area.Width = 90;
        Controls.iButton startBtn = panel.AddControl(new Controls.iButton("Start", area));
        startBtn.Tag                   = timer;
        startBtn.Click                 += TimerActionButton_Click;
        startBtn.BorderPen_Disabled    = null;
        startBtn.BorderPen             = s_BtnBorder;

        _ConfigureStartStopButton(startBtn, timer);

        area.X     = area.Right + 3;
        area.Width = 68;
        Controls.iButton stopBtn = panel.AddControl(new Controls.iButton("Reset", area));
        stopBtn.Tag                 = timer;
        stopBtn.Click               += TimerActionButton_Click;
        stopBtn.BorderPen_Disabled  = null;
        stopBtn.BorderPen           = s_BtnBorder;
        _ConfigureResetButton(stopBtn, timer);

        nextY = expandBtn.Bottom + 3;
        Controls.iControl.SetFontDependencies(startBtn, stopBtn);

        if (timer.IsExpandedInGui) {
          // Option rows start under the buttons at x 40. Each checkbox call moves area.Y down one
          // sub-row, and the width leaves room for the square help button.
          area.Y = area.Bottom + 4;
          area.Height = _SubRowHeight;
          area.X      = 40;
          area.Width  = 430 - area.Height;


          _AddCheckBoxWithHelpButton(panel, "Auto-Starts on Take-off", ref area, timer.StartTrigger == _StartTrigger.OnTakeOff, ChkStart_CheckedChanged, timer, null,
            "If this option is checked, this timer will automatically 'Start' upon take-off.  Otherwise, this timer does not change state on take-off.");

          _AddCheckBoxWithHelpButton(panel, "Auto-Restarts on Acknowledge", ref area, timer.RestartMode > 0, ChkRestart_CheckedChanged, timer, null,
            "If this option is checked, this timer will automatically 'Restart' when expiration is 'Acknowledged'.   Otherwise, this timer will simply 'Reset' when 'Acknowledged'." );

          _AddCheckBoxWithHelpButton(panel, "Paused when on Ground", ref area, timer.IsPausedOnGround, ChkPOG_CheckedChanged, timer, null,
            "If this option is checked, this timer will automatically Pause when the aircraft has landed or is moving slowly on the ground.  Otherwise, this timer will keep running even after landing, or while on the ground.");

          Controls.iCheckBox chkBox;
          // The checkbox text names the bound slot, e.g. "Bound to Timer #2 (Oxygen)", or offers
          // to bind.
          var chkBoxText = _GetInstrBindingChkBoxText(timer);
          chkBox = _AddCheckBoxWithHelpButton(panel, chkBoxText, ref area, timer.HasStaticBinding, ChkBinding_CheckedChanged, timer, "Bind to Specific Instrument",
            "If this option is checked, this timer will only show up inside the specified(bound) instrument.  Otherwise, this timer will show up dynamically inside one of the unbound Timer instruments based on priority/sorting logic.");

          //-----------
          if (timer.HasStaticBinding) {
            chkBox = _AddCheckBoxWithHelpButton(panel, "Always Show Instrument", ref area, timer.AlwaysShowStaticInstrument, ChkAlwaysShow_CheckedChanged, timer, null,
              "If this option is checked, this instrument will always show on the screen, even if the timer is Stopped or Reset. Otherwise, the bound instrument will hide itself when the timer is Reset.");
          }

          // chkBox is the last checkbox added, so the panel's height ends 8 px below it.
          nextY = chkBox.Bottom + 8;
        }

        // Width runs to 4 px past the reset button; the height is the local nextY.
        var outlinePnlArea = new Rectangle(outlinePnlFrame.X, outlinePnlFrame.Y, stopBtn.Right + 4 - outlinePnlFrame.X, nextY);
        panel.Frame = outlinePnlArea;

        panel.BorderPen = CurrentState.IsNightMode ? iPens.Gray_Width2 : iPens.Black_Width2;
        panel.BackgroundBrush = CurrentState.IsNightMode ? iBrushes.Gray_Darker2 : iBrushes.Gray_Lighter2;
        scrollPanel.AddControl(panel); // Note - have to add the sub-panel AFTER setting the SubPanel Frame - because the AddControl uses the frame to determine the among of scroll.

        y = panel.Bottom + 4;
      }

      /// <summary>
      /// Adds a checkbox tagged with the timer, plus a square "?" button (area height minus 4) to
      /// its right. The help button's Name becomes the dialog caption and its Tag holds the text
      /// that HelpBtn_Click shows. area moves down one row for the next call.
      /// </summary>
      private Controls.iCheckBox _AddCheckBoxWithHelpButton(Controls.iPanel panel, string cbText, ref Rectangle area, bool isChecked, Action<Controls.iCheckBox> checkedHandler, iTimer timer, string helpCaption, string helpText) {
        var cb = panel.AddControl(new Controls.iCheckBox(cbText, iFonts.Tahoma11, area, "Small"));
        cb.Checked        = isChecked;
        cb.CheckedChanged += checkedHandler;
        cb.Tag            = timer;

        var helBtnHeight = area.Height - 4;
        var helpBtnArea  = new Rectangle(area.Right + 2, area.Top + 2, helBtnHeight, helBtnHeight);
        var helpButton    = panel.AddControl(new Controls.iButton("?", helpBtnArea));
        helpButton.Name  = helpCaption ?? cbText;
        helpButton.Tag   = helpText;
        helpButton.Click +=  HelpBtn_Click ;

        area.Y = area.Bottom;

        return cb;
      }

      private void HelpBtn_Click(Controls.iControl btn, Point mouseLoc) {
        var txt = btn.Tag as string;
        iMessageBox.ShowModal(null, txt,"Help - " + btn.Name, iMessageBox.Buttons.OK);
      }

      /// <summary>
      /// Saves the change at once; the new trigger takes effect at the next take-off.
      /// </summary>
      private void ChkStart_CheckedChanged(Controls.iCheckBox cb) {
        (cb.Tag as iTimer).StartTrigger = cb.Checked ? _StartTrigger.OnTakeOff : _StartTrigger.Manual;
        OnTimerChanged();
      }

      /// <summary>
      /// Besides saving, the unqualified OnTimersUpdated here is ListForm's own, which refreshes
      /// this form's duration boxes.
      /// </summary>
      private void ChkRestart_CheckedChanged(Controls.iCheckBox cb) {
        (cb.Tag as iTimer).RestartMode = cb.Checked ? _RestartMode.RestartOnAcknowledged : _RestartMode.RunOnce;
        OnTimerChanged();
        OnTimersUpdated();
      }

      private void NameTxt_Click(Controls.iControl txtBox, Point mouseLoc) {
        var tmr = txtBox.Tag as iTimer;
        _ToggleExpansion(tmr);
      }

      /// <summary>
      /// Only one row may be expanded at a time. Toggling one collapses the others, and
      /// PopulateTimers rebuilds the list, which may reopen the form at its new height.
      /// </summary>
      private void _ToggleExpansion(iTimer timer) {
        timer.IsExpandedInGui = !timer.IsExpandedInGui;
        _OnTimerEdited(null, false);

        _lastTimerExpanded = timer.IsExpandedInGui ? timer : null;

        foreach (var tmr in Timers) {
          if (!ReferenceEquals(tmr, timer)) tmr.IsExpandedInGui = false; // Fold up all the other ones..
        }

        PopulateTimers();
      }

      /// <summary>
      /// _EnterTimerName returns the old name on cancel. Instruments are refreshed because they
      /// show the name as their label.
      /// </summary>
      private void _RenameTimer(Coordinate coord, Point mouseLoc, iTimer timer) {
        timer.Name = _EnterTimerName(timer.Name);

        OnTimerChanged();
        iTimer.Instrument.OnTimersUpdated();
        PopulateTimers();
      }

      private void _EditTimerDuration(Coordinate coord, Point mouseLoc, iTimer timer) {
        ListForm.EditTimerDuration(this, timer);
      }

      /// <summary>
      /// Renumbers ListIndex after a removal so the indexes again follow list order.
      /// </summary>
      private void _RefreshListIndexes() {
        var timers = iTimer.Timers;
        for (int i = 0; i < timers.Count; i++) {
          timers[i].ListIndex = i;
        }
      }

      private void TimeTxt_Click(Controls.iControl txtBox, Point mouseLoc) {
        var tmr = txtBox.Tag as iTimer;

        ListForm.EditTimerDuration(this, tmr);
      }

      /// <summary>
      /// A timer paused on the ground gets a note first. The dialog is modal, so the refresh and
      /// save after it see the edited values.
      /// </summary>
      internal static void EditTimerDuration(iTimer.ListForm parentForm, iTimer timer) {
        if (timer.IsCurrentlyPausedOnGround) {
          iMessageBox.ShowModal(parentForm, "Note that this timer is currently 'Paused' because it set to 'Paused On Ground'.  If left running, it will auto-resume on take-off.", "Paused On Ground", iMessageBox.Buttons.OK);
        }

        var editorForm = new SetDurationForm(parentForm, timer, false);
        editorForm.ShowDialog();

        if (parentForm != null) parentForm.UpdateFormDurations();

        iTimer.OnTimerChanged();
      }

      //--------------------------------------------------------------------------------------
      private IEnumerable    <    Controls.iButton    >    _FindButtonsForTimer(iTimer timer) {
        // Rows are panels inside the scroll panel, so buttons are searched at the top level and
        // one nesting level down. The search is lazy and runs each time the result is enumerated.
        foreach (var ctrl in MainScrollPanel.DrawnControls) {
          if (ReferenceEquals(ctrl.Tag, timer) && ctrl is Controls.iButton button) {
            yield return button;
          }

          //---------------------------------------------------------
          if (ctrl is Controls.iContainerControl panel && panel.DrawnControls != null) {
            foreach (var panelCtrl in panel.DrawnControls) {
              if (ReferenceEquals(panelCtrl.Tag, timer) && panelCtrl is Controls.iButton panelButton)
                yield return panelButton;
            }
          }
        }
      }

      private void _ConfigureButton(Controls.iButton btn, bool enableIt, bool highlightIt, AlphaBitmap enableImg, AlphaBitmap disableImg) {
        btn.Enabled     = enableIt;
        btn.Highlighted = highlightIt;
        btn.Bitmap      = enableIt ? enableImg : disableImg;
      }

      /// <summary>
      /// Reset shows a highlighted "Start". Running shows "Stop" with the pause image. Paused shows
      /// "Restart" when the count is at or below zero, otherwise "Resume". Expired shows "Restart".
      /// Every case except Running uses the play image.
      /// </summary>
      private void _ConfigureStartStopButton(Controls.iButton btn, iTimer timer) {
        bool enableIt = true;
        bool highlightIt = false;
        bool isStartNotStop = true ;

        if (timer.IsReset) {
          btn.Text    = "Start";
          highlightIt = true;
        }
        else if (timer.IsRunning) {
          isStartNotStop = false;
          btn.Text    = "Stop";
        }
        else if (timer.IsPaused) {
          highlightIt = true;
          if (timer.IsExpired || timer.SecondsRemaining <= 0)
            btn.Text = "Restart";
          else
            btn.Text = "Resume";
        }
        else {               // Expired
          highlightIt = true;
          btn.Text = "Restart";
        }

        if (isStartNotStop)
          _ConfigureButton(btn, enableIt, highlightIt, s_StartImage, s_StartImage);
        else
          _ConfigureButton(btn, enableIt, highlightIt, s_StopImage, s_StopImage);
      }

      /// <summary>
      /// Resetting an already reset timer does nothing, so the button is disabled and shows its
      /// greyed image.
      /// </summary>
      private void _ConfigureResetButton(Controls.iButton btn, iTimer timer) {
        _ConfigureButton(btn, enableIt: !timer.IsReset, highlightIt: false, s_ResetImage, s_ResetImage_Disabled);
      }

      /// <summary>
      /// Buttons are matched by their current text, which tells the start/stop button apart from
      /// the reset button in each row.
      /// </summary>
      public void UpdateButtonsForTimer(iTimer timer) {
        var  buttons = _FindButtonsForTimer(timer);
        foreach (var btn in buttons) {
          if (btn.Text == "Reset") {
            _ConfigureResetButton(btn, timer);
          }
          else if (btn.Text == "Start" || btn.Text == "Stop" || btn.Text == "Resume" || btn.Text == "Expired" || btn.Text == "Restart") {
            _ConfigureStartStopButton(btn, timer);
          }
        }
      }

      /// <summary>
      /// Acts according to the button's current text. The text set here is only a first guess;
      /// UpdateButtonsForTimer corrects it from the timer's real state after the switch. Afterwards
      /// the durations, instruments and scroll panel are refreshed.
      /// </summary>
      private void TimerActionButton_Click(Controls.iControl btn, Point mouseLoc) {
        var tmr = btn.Tag as iTimer;
        switch (btn.Text) {
          case "Start":
          case "Resume":
            btn.Text = "Stop";
            // An expired timer is reset here rather than started.
            if (tmr.IsExpired) {
              tmr.Reset();
            }
            else
              tmr.Start();
            break;

          case "Restart":
            btn.Text = "Stop";
            // Makes any expiry popup stale before restarting the timer.
            if(tmr.ExpirationAlert.IsActive)
              tmr.ExpirationAlert.OnStale();

            tmr.Restart();
            break;

          case "Stop":
            btn.Text = "Resume";
            tmr.Pause();
            break;

          case "Reset":
            if (tmr.ExpirationAlert.IsActive)
              tmr.ExpirationAlert.OnStale();

            tmr.Reset();
            UpdateButtonsForTimer(tmr);
            break;

          default:
            Log.Error("iTimer.ListForm.StartBtn_Click() - button text unexpected: {0}", btn.Text);
            break;
        }

        UpdateButtonsForTimer(tmr);
        _UpdateDurations();
        iTimer.Instrument.OnTimersUpdated();
        MainScrollPanel.Draw("ActionButtonClicked");
      }

      private void ExpandBtn_Click(Controls.iControl cb, Point mouseLoc) {
        var tmr = cb.Tag as iTimer;
        _ToggleExpansion(tmr);
      }


      /// <summary>
      /// Keeps the timer and the clicked button so the menu callback can update both. Menu items
      /// carry the loop index cast to the enum.
      /// </summary>
      private void BtnRestartOpt_Click(Controls.iControl btn, Point mouseLoc) {
        _editedTimer   = btn.Tag as iTimer;
        _clickedButton = btn;

        var menu = new PopupMenu("Restart Option: " + _editedTimer.Name, Coordinate.Null, mouseLoc, this);

        for (int i = 0; i < RestartModeOptions.Length; i++) {
          var  optTxt     = RestartModeOptions[i];
          var enumTag    = (_RestartMode)i;
          menu.AddItem(optTxt, menu.RadioImage(enumTag == _editedTimer.RestartMode), enumTag, _SelectRestartOption);
        }

        menu.Show();
      }

      /// <summary>
      /// The button's text changes to the chosen option's label and the change is saved.
      /// </summary>
      private void _SelectRestartOption(Coordinate coord, Point mouseLoc, _RestartMode restartMode) {
        _editedTimer.RestartMode = restartMode;
        _clickedButton.Text       = RestartModeOptions[(int)restartMode];
        _OnTimerEdited(_clickedButton, true);
      }

      //--------------------------------------
      private void BtnStartTrigger_Click(Controls.iControl btn, Point mouseLoc) {
        _editedTimer   = btn.Tag as iTimer;
        _clickedButton = btn;

        var menu = new PopupMenu("Start Trigger: " + _editedTimer.Name, Coordinate.Null, mouseLoc, this);

        for (int i = 0; i < StartTriggerOptions.Length; i++) {
          var optTxt    = StartTriggerOptions[i];
          var enumTag   = (_StartTrigger)i;
          menu.AddItem(optTxt, menu.RadioImage(enumTag == _editedTimer.StartTrigger), enumTag, _SelectStartOption);
        }

        menu.Show();
      }

      private void _SelectStartOption(Coordinate coord, Point mouseLoc, _StartTrigger startTrigger) {
        _editedTimer.StartTrigger = startTrigger;
        _clickedButton.Text        = StartTriggerOptions[(int)startTrigger];
        _OnTimerEdited(_clickedButton, true);
      }

      //---------------------------------------------------------------    
      private void ChkAlwaysShow_CheckedChanged(Controls.iCheckBox chkBox) {
        var tmr = chkBox.Tag as iTimer;
        tmr.AlwaysShowStaticInstrument = chkBox.Checked;
        _OnTimerEdited(null, true);
      }

      /// <summary>
      /// Checking the box opens a menu of Timer2..Timer5 and leaves the box unchecked until a slot
      /// is picked, so closing the menu leaves the binding unchanged. Unchecking sets slot 0,
      /// making the timer dynamic, and rebuilds the list.
      /// </summary>
      private void ChkBinding_CheckedChanged(Controls.iCheckBox chkBox) {
        if (_isHandlingChkBindingChecked) return;

        _isHandlingChkBindingChecked = true;

        try {
          var timer = chkBox.Tag as iTimer;

          if (chkBox.Checked) {
            chkBox.Checked = false; // We will set it after choosing the instrument - will remain 'false' if they cancel

            var menu = new PopupMenu("Select Specific Instrument To Bind",    Coordinate.Null, Platform.Instance.AbsMousePosition, this);

            _AddTimerMenuOption(menu, InstrumentType.Timer2);
            _AddTimerMenuOption(menu, InstrumentType.Timer3);
            _AddTimerMenuOption(menu, InstrumentType.Timer4);
            _AddTimerMenuOption(menu, InstrumentType.Timer5);

            _chkBindingActive = chkBox;
            menu.Show();
          }
          else {
            // Slot 0 counts as dynamic, and the next UpdateTimersToShow frees the old instrument.
            timer.StaticInstrumentBindingIndex = 0;

            _OnTimerEdited(null, true);

            PopulateTimers();
          }
        }
        finally {
          _isHandlingChkBindingChecked = false;
        }
      }

      private void _AddTimerMenuOption(PopupMenu menu, InstrumentType instType) {
        menu.AddItem(InstrumentInfo.GetNiceName(instType), "Timer", instType, _BindToInstrument);
      }

      /// <summary>
      /// Timer2 gives slot 1, Timer5 slot 4. After saving and rebuilding, the user is offered to
      /// add the instrument if that slot's instrument is missing from the layout.
      /// </summary>
      private void _BindToInstrument(Coordinate coord, Point mouseLoc, InstrumentType instType) {
        var timer = _chkBindingActive.Tag as iTimer;

        int index = (int)instType - (int)InstrumentType.Timer1;
        timer.StaticInstrumentBindingIndex = index;

        _chkBindingActive.Text = _GetInstrBindingChkBoxText(timer);
        _OnTimerEdited(null, true);

        PopulateTimers();

        _EnsureTimerInstrumentExists(timer);
      }

      /// <summary>
      /// Shows the slot 1-based, so slot 1 reads "Bound to Timer #2 (name)".
      /// </summary>
      private string _GetInstrBindingChkBoxText(iTimer timer) {
        int instrIndex = 1 + timer.StaticInstrumentBindingIndex;

        if (timer.HasStaticBinding)
          return "Bound to Timer #" + instrIndex + " (" + timer.Name + ")";
        return "Bind to Specific Instrument";
      }

      private void ChkPOG_CheckedChanged(Controls.iCheckBox chkBox) {
        (chkBox.Tag as iTimer).IsPausedOnGround = chkBox.Checked;
        _OnTimerEdited(null, true);
      }

      /// <summary>
      /// saveIt serializes and saves; a non-null control also triggers a redraw of the scroll
      /// panel.
      /// </summary>
      private void _OnTimerEdited(Controls.iControl dirtyCtrl, bool saveIt) {
        if (saveIt) OnTimerChanged();

        if (dirtyCtrl != null) MainScrollPanel.Draw("Control Dirty");
      }

      /// <summary>
      /// When the height needed changes, the form closes and is reopened on the next tick with the
      /// last expanded timer, since the height is fixed at construction. The reopen relies on
      /// _OnClosed having cleared Instance, because ShowListForm does nothing while an instance
      /// exists.
      /// </summary>
      private void PopulateTimers() {
        int formHeight = Height;

        MainScrollPanel.ClearControls();
        Height = _GetFormHeight();

        var needResize = Height != formHeight;

        if (needResize) {
          Close();
          Platform.Instance.ExecuteOnNextTick(() => {  // It looks odd to see the form close and re-open, but it is necessary to retain the correct aspect ratio of the form for the new # of elemnets.
            ShowListForm(_lastTimerExpanded);
          });
          
         }

        _AddTimers();

        MainScrollPanel.Draw("Timers Populated");
        if (needResize)
          DrawnPanel.Draw("Timers Populated");
      }

      //---------------------------------------------------------------    
      private void _btnDeleteTimer_Click(Controls.iControl arg1, Point mouseLoc) {
        // Adds the form's location to the click position before opening the menu.
        mouseLoc.X = mouseLoc.X + Location.X;
        mouseLoc.Y = mouseLoc.Y + Location.Y;

        var menu = new PopupMenu("Select Timer to Delete", Coordinate.Null, mouseLoc, this);

        foreach (var tmr in Timers) {
          menu.AddItem(tmr.Name, "Timer", tmr, _DeleteTimer);
        }

        menu.Show();
      }

      /// <summary>
      /// After the user confirms, the timer is removed, the indexes renumbered, the list saved,
      /// Delete disabled if no timers remain, and the rows rebuilt.
      /// </summary>
      private void _DeleteTimer(Coordinate coord, Point mouseLoc, iTimer timer) {
        var result = iMessageBox.ShowModal(this, "Do you want to delete timer '" + timer.Name + "'?", "Delete Timer?", iMessageBox.Buttons.YesNo);
        if (result == lorriRo.iDialogResult.Yes) {
          Timers.Remove(timer);
          _RefreshListIndexes();

          OnTimerChanged();
          _btnDelete.Enabled = Timers.Count > 0;

          PopulateTimers();
        }
      }

      //---------------------------------------------------------------    
      private void _btnAdd_Click(Controls.iControl btn, Point mouseLoc) {
        // Twelve is the highest number of timers allowed.
        if (Timers.Count >= 12) {
          iMessageBox.ShowModal(this, "No more than twelve(12) timers may be created in iFly.  If you'd like to create a new timer, you must first 'Delete' an existing timer.",
            "Maximum Timers - Limit Reached", iMessageBox.Buttons.OK);
          return;
        }

        _ShowAddTimerMenu(mouseLoc);
      }

      /// <summary>
      /// Lists the preset timers, then a custom entry, which is highlighted.
      /// </summary>
      private void _ShowAddTimerMenu(Point mouseLoc) {
        var menu = new PopupMenu("Select Timer to Add", Coordinate.Null, mouseLoc, this);

        foreach (var config in s_DefaultConfigs) {
          menu.AddItem(config.Name, "Timer", config, _AddDefaultTimer);
        }

        menu.AddItem("[Custom Named Timer...]", null, _AddCustomTimer);
        menu.HighlightLastItem();
        menu.Show();
      }

      /// <summary>
      /// The preset's duration fills the duration form. The timer is added only if the form ends
      /// with at least one second.
      /// </summary>
      private void _AddDefaultTimer(Coordinate coord, Point mouseLoc, TimerConfig config) {
        var timer = config.CreateTimer();
        _SetNewTimerDuration(timer);
      }

      /// <summary>
      /// Runs on the next tick. An empty name from the name dialog adds nothing; otherwise the new
      /// timer starts with duration 0, so the duration form has to set a value before it is added.
      /// </summary>
      private void _AddCustomTimer(Coordinate coord, Point mouseLoc, object tag) {
        Platform.Instance.ExecuteOnNextTick(() => {
          try {
            string name = _EnterTimerName("");

            // If we got a name back from the dialog (and the user didn't cancel out of the dialog)..
            if (!string.IsNullOrEmpty(name)) {
              var timer = new iTimer(name, 0);
              _SetNewTimerDuration(timer);
            }
          }
          catch (Exception ex) {
            Log.ErrorLimited("CustomLocation.butChangeName_Click() - exception: {0}", ex);
          }
        });
      }

      /// <summary>
      /// Acts only when the timer's slot has no instrument in the layout. The prompt runs one
      /// second later, and only one prompt can be open at a time. Choosing Yes and then Proceed
      /// closes this form, opens instrument customization for the timer's instrument type, and
      /// reopens the list when that form closes.
      /// </summary>
      private void _EnsureTimerInstrumentExists(iTimer timer) {
        if (!Instrument.IsTimerInstrumentInCurrentLayout(timer.StaticInstrumentBindingIndex)) {
          Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(1), () => {
            if (!_isEnsuringTimerInstrExists) {
              _isEnsuringTimerInstrExists = true;

              try {
                iMessageBox.HighlightButtonIndex = 2;

                // New timers have slot 0, so for dynamic timers the check and the added instrument
                // both refer to Timer #1.
                var defaultText = timer.IsDynamicallyBound
                  ? "Timers work best in conjunction with a timer instrument placed in your instrument layout.\n\n" +        "Would you like to add a"
                  : "The instrument you are binding to doesn't exist in the current Instrument Layout.\n\n" + "Would you like to add this";

                if (iMessageBox.ShowModal(null, defaultText + " Countdown Timer Instrument to your current Instrument layout now?\n\n" +
                                                                  "(If you choose 'No', you will still be alerted when your timer expires, but having an instrument allows you to see and manage the timer more easily.)",
                  "Add Timer Instrument?", iMessageBox.Buttons.YesNo, "Add Instrument", "No") == lorriRo.iDialogResult.Yes) {

                  iMessageBox.HighlightButtonIndex = 2;
                  var result = iMessageBox.ShowModal(null, "Instructions: You are about to enter Customize Instrument mode. Your new Timer Instrument will automatically be added near the center of the screen. Simply touch & drag the instrument to your desired location, then touch 'Save'.", "Adding Timer Instrument - Instructions", iMessageBox.Buttons.OKCancel, "Proceed", "Cancel");
                  if (result == lorriRo.iDialogResult.OK) {
                    Close();
                    Platform.Instance.ExecuteOnNextTick(() => {
                      // Set before opening the customization form, so that form's closing reopens
                      // the list with this timer expanded.
                      Forms.CustomizeInstrumentsForm.OnNextFormClosed = () => { _ReshowTimerListForm(timer); };
                      UI.Instance.InstrumentConfig_Show(timer.StaticInstrumentBindingType);
                    });
                  }
                }

              }
              finally {
                _isEnsuringTimerInstrExists = false;
              }
            }
          });
        }
      }

      private static void _ReshowTimerListForm(iTimer timer) {
        iTimer.ShowListForm(timer);
      }

      //------------------------------------------
      private void _SetNewTimerDuration(iTimer timer) {
        // Modal, so the duration check below sees the value the user entered; a cancelled new
        // timer comes back with 0.
        var form = new SetDurationForm(this, timer, true);
        form.ShowDialog();

        // An accepted timer is added expanded on its own, the rows are rebuilt, the list saved,
        // the view scrolled to the bottom where the new row is, and the user is offered an
        // instrument for it.
        if (timer.DurationSeconds >= 1) {
          GuiCollapseAll();
          timer.IsExpandedInGui = true;
          iTimer.Timers.Add(timer);
          _btnDelete.Enabled = iTimer.Timers.Count > 0;

          PopulateTimers();

          OnTimerChanged();

          MainScrollPanel.Scrollbar.Value = MainScrollPanel.Scrollbar.MaxValue;
          MainScrollPanel.IsScrollingToTarget = false;

          _EnsureTimerInstrumentExists(timer);
        }
      }

      /// <summary>
      /// Separator characters are replaced so a name cannot split a record: "A|B~C" becomes
      /// "A!B_C". An empty result keeps initialName.
      /// </summary>
      private string _EnterTimerName(string initialName) {
        var newName = KeyboardForm.GetInput(this, "Enter Timer Name", null, initialName, 2, false, 12);
        newName = newName.Replace("|", "!").Replace("~", "_"); // I'm not a big fan of maintaining a regex of characters that don't get serialized.. but...
        return string.IsNullOrEmpty(newName) ? initialName : newName;
      }

      //---------------------------------------------------------------    
      private void _btnClose_Click(Controls.iControl arg1, Point arg2) {
        Close();
      }

      //---------------------------------------------------------------    
      protected override void _OnShown() {
        // Saving the location when shown and when closing means the next form opens where this one
        // was.
        LastFormLocation = Location;
        base._OnShown();
      }

      /// <summary>
      /// Instance is set before the form shows, so ShowListForm already refuses a second form
      /// during display.
      /// </summary>
      protected override bool _OnShowing() {
        Instance = this;
        base._OnShowing();
        return true;
      }

      protected override void _OnClosing() {
        LastFormLocation = Location;
        base._OnClosing();
      }

      /// <summary>
      /// Cleared only if it still points to this form, so a newer instance is not lost.
      /// </summary>
      protected override void _OnClosed() {
        if (ReferenceEquals(Instance, this)) Instance = null;
        base._OnClosed();
      }

      //---------------------------------------------------------------    
      static ListForm() {
        // Row heights shared by form sizing and row layout; the compact layout uses smaller rows.
        _RowHeight = Constants.IsCompactLayout ? 45 : 50;
        _SubRowHeight = Constants.IsCompactLayout ? 32 : 36;

        s_TxtBG_Reset = iBrush.Create(new iColor(iColors.Gray_Lightest, iColors.Gray_Darkest));
        s_TxtBorder_Reset = new iPen(new iColor(iColors.Black, iColors.Gray));

        s_TxtBG_Running = iBrush.Create(new iColor(iColors.Green_Lighter2, iColors.Green_Dark));
        s_TxtBorder_Running = new iPen(new iColor(iColors.Green_Brighter0, iColors.Green), 3);
        s_TxtBorder_RunningFlicker = new iPen(new iColor(iColors.Green_Brighter0, iColors.Green), 5);

        s_TxtBG_Paused = iBrush.Create(new iColor(iColors.Yellow_Pale, iColors.YellowBrown));
        s_TxtBorder_Paused = new iPen(new iColor(iColors.Brown_Dark, iColors.Yellow_Dark), 3);

        s_TxtBG_PausedOnGround = iBrush.Create(new iColor( Color.FromArgb(200,180,160) , Color.FromArgb(92,80,70) ));
        s_TxtBorder_PausedOnGround = new iPen(new iColor(iColors.Red_Dim, iColors.Red_Darker), 3);
        s_TxtBorder_PausedOnGroundFlicker = new iPen(new iColor(iColors.Red_Dim, iColors.Red_Darker), 5);

        s_TxtBG_Expired = iBrush.Create(new iColor(iColors.Red_Paler, iColors.Red_Darker));
        s_TxtBorder_Expired = new iPen(new iColor(iColors.Red, iColors.Red_Dark), 3);
        s_TxtBorder_ExpiredFlicker = new iPen(new iColor(iColors.Red, iColors.Red_Dark), 5);

        s_BtnBorder = new iPen(new iColor(iColors.Black, iColors.Gray_Light));


        // Durations are in minutes and TimerConfig multiplies them by 60, so "Fuel Time" at 180
        // gives 10800 seconds. The flags are auto-start on take-off, auto-restart on acknowledge,
        // and pause on ground.
        s_DefaultConfigs = new TimerConfig[] {
          new TimerConfig("Switch Tanks", 20,    true, true, true),
          new TimerConfig("Fuel Time", 180,      true, false, true),
          new TimerConfig("Oxygen", 30,          false, false, true),
          new TimerConfig("Hold Pttrn", 2,     false, false, false),
          new TimerConfig("Proc Turn",  2,     false, false, false),
          new TimerConfig("Time Apprch", 15,    false, false, false)
        };
      }

      /// <summary>
      /// A preset for the Add Timer menu; CreateTimer turns its flags into a configured timer.
      /// </summary>
      public class TimerConfig {
        public string Name;
        public int    DurationSeconds;
        public bool   AutoStartsOnTakeoff;
        public bool   AutoRestartsOnAcknowledge;
        public bool   PausedOnGround;

        /// <summary>
        /// durMin is in minutes and is stored in seconds.
        /// </summary>
        public TimerConfig(string name, int durMin, bool startTakeoff, bool restartAck, bool pauseGround) {
          Name                    = name;
          DurationSeconds         = durMin * 60;
          AutoStartsOnTakeoff     = startTakeoff;
          AutoRestartsOnAcknowledge = restartAck;
          PausedOnGround          = pauseGround;
        }

        /// <summary>
        /// The constructor leaves the timer Reset with its full duration; the initializer then
        /// copies the preset flags into the enum and bool fields.
        /// </summary>
        public iTimer CreateTimer() {
          return new iTimer(Name, DurationSeconds) {
            StartTrigger = AutoStartsOnTakeoff ? _StartTrigger.OnTakeOff : _StartTrigger.Manual,
            RestartMode = AutoRestartsOnAcknowledge ? _RestartMode.RestartOnAcknowledged : _RestartMode.RunOnce,
            IsPausedOnGround = PausedOnGround
          };
        }
      }
    }

    //==================================================
  }
}
