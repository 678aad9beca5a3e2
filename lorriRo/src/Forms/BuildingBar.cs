/*
 * Polls a caller-supplied progress function until it reports completion, a timeout passes or the
 * app shuts down, and on the main thread shows a centered progress dialog once a delay has passed.
 * The static wait loop and the dialog share state through static fields: the loop writes the type
 * name, path, progress and hide deadline, and the dialog's timer reads them to redraw its text and
 * to close itself.
 */
using lorriRo.Controls;
using System;
using System.Drawing;

namespace lorriRo.Forms
{
  internal class BuildingBar : iForm
  {
    private static string s_CurrentPath;
    private static string s_CurrentTypeName;
    private static int s_CurrentProgress;
    private iLabel _loadingLabel;
    private Time _firstExpiration;
    private int _tickCount;
    private int _TickCount = 1, _firstID = -1;
    private Time _timeForNextUpdate;
    private static object LockObject = new object();
    public static BuildingBar ActiveInstance { get; private set; }
    private static Time s_TimeToShowBar = Time.Null;
    private static Time s_TimeToHideBar = Time.Null;
    public static bool WaitForBuildCompleted(string typeName, string path, Func<int> checkMethod, int secTimeout, Time showBarDelay)
    {
      var timeToShow = Time.ApplicationTime + showBarDelay;

      s_CurrentTypeName = typeName;
      s_CurrentPath = path;
      // Each loop pass sleeps 40 ms, so 25 passes make one second; a 10 s timeout gives 250
      // passes.
      int ticks = secTimeout * 25;

      while (true)
      {
        if (CurrentState.App.IsShuttingDown)
          return false;

        s_CurrentProgress = checkMethod();
        // A negative result means the build is done; the bar then lingers for 400 ms before its
        // timer closes it.
        if (s_CurrentProgress < 0)
        {
          if (CurrentState.IsMainThread)
            s_TimeToHideBar = Time.ApplicationTime + Time.FromMilliseconds(400);
          return true;
        }

        // Each poll pushes the hide deadline 1.2 s ahead, so the bar stays open while polling goes
        // on and closes by itself after the loop returns.
        s_TimeToHideBar = Time.ApplicationTime + Time.FromMilliseconds(1200);

        Utilities.ThreadSleep(40);
        --ticks;
        if (ticks < 0)
        {
          CurrentState.App.MessageControl.AddMessage(7.0, "Building " + s_CurrentTypeName + " timed out: " + s_CurrentPath);
          return false;
        }

        // Only the main thread creates a bar, and only when none is already active.
        if (CurrentState.IsMainThread && ActiveInstance == null)
        {
          if (Time.ApplicationTime >= timeToShow)
            _ShowBar(timeToShow);
        }

        // Pumping events lets the bar's timer run while this loop blocks the main thread.
        Platform.Instance.DoEvents("BuildingBar");
      }

    }

    private static void _ShowBar(Time timeToShow)
    {
      UI.InvokeFromUI("ShowBuildingBar", () =>
      {
        var bar = new BuildingBar();
        ActiveInstance = bar;
        Point p = new Point(Constants.Width / 2, Constants.Height / 2);
        p.X -= bar.Width / 2;
        p.Y -= bar.Height / 2;
        bar.SetFrame(p.X, p.Y, bar.Width, bar.Height);
        bar.Show();
      });
    }

    public BuildingBar()
        : base(false)
    {
      _OnConstruct();
    }

    protected void _OnConstruct()
    {
      ConfigureMoveableDialog(100, 100, 420, 70, null, true);
      _loadingLabel = AddControl(new iLabel("Building.....", new Rectangle(10, 5, 400, 60), 0, iFonts.Tahoma16Bold, null, iColors.UI.TextBoxFontColor));
      _SetText();
      base._OnConstruct();
    }

    private void _SetText()
    {
      // _TickCount ranges from 0 to 5 and picks how many dots remain: 0 gives five dots, 5 gives
      // none.
      _loadingLabel.Text = "Building " + s_CurrentTypeName + "[" + s_CurrentProgress + "]" + ".....".Substring(_TickCount) + "\n(" + s_CurrentPath + ")";
    }

    protected override void _OnClosing()
    {
      base._OnClosing();
    }

    protected override void _OnClosed()
    {
      // Clears the shared reference only if no newer bar has replaced this one.
      if (ActiveInstance == this)
        ActiveInstance = null;
      base._OnClosed();
    }

    protected override void _OnShown()
    {
      base._OnShown();
      AddTimer(true, 40, _OnTick);
    }

    private void _OnTick(object sender, EventArgs args)
    {
      _tickCount++;
      try
      {

        // A newer bar has taken over, so this one closes.
        if (ActiveInstance != this || CurrentState.App.IsShuttingDown)
        {
          Close();
          return;
        }

        if (Time.ApplicationTime > s_TimeToHideBar)
        {
          Close();
          return;
        }

        if (Time.ApplicationTime > _timeForNextUpdate)
        {
          _timeForNextUpdate = Time.ApplicationTime + Time.FromMilliseconds(300);

          // Every 300 ms the count steps down from 5 to 0 and then wraps back to 5, so the dots
          // shrink and then reset.
          _TickCount--;
          if (_TickCount < 0)
            _TickCount = 5;
          _SetText();

          DrawnPanel.Draw("LoadingDots");

          Invalidate();
        }
      }
      catch (Exception ex)
      {
        Log.ErrorLimited("BuildingBar.OnTick() - exception: {0}, {1}", s_CurrentPath, ex);
      }

    }


  }
}
