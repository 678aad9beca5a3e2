/*
 * Displays a live table of DebugTimer measurements, plus memory and error counters, refreshed
 * about twice a second. Showing the form turns DebugTimer on and starts a 500 ms timer. Closing
 * the form stops and disposes that timer and turns DebugTimer off, under a lock on the timer
 * object. Each tick rebuilds the scroll panel from scratch: an optional log message comes first,
 * then one row per timed event sorted by name. Each row gives the average and maximum milliseconds
 * and the number of render frames since the frame stored with that event.
 */
using System;
using System.Collections.Generic;
using Android.App;
using lorriRo.Application;
using lorriRo.Controls;
using Point = System.Drawing.Point;

namespace lorriRo.Forms
{
    class DebugTimingsForm : iForm
    {
        private ITimer          _timer;
        private iLabel          _label1, _label2, _label3;

        private int             _labelHeight = 20;
        private int             _captionXPos;
        private int             _msecXPos;
        private long            _lastTotalMemory = 0;
        /// <summary>
        /// Colour for rows whose event is more than 20 render frames behind the current frame.
        /// </summary>
        private iColor          _oldColor = iColor.Create("Dim", iColors.Gray);
        /// <summary>
        /// Set while a tick is running; a tick that finds it set returns at once.
        /// </summary>
        private bool            _isTimerTickInProgress;

        public DebugTimingsForm(IForm owner) : base(owner)
        {
            OnConstruct();
        }

        private void OnConstruct()
        {
            const int width = 320;
            const int height = 400;
            const int leftMargin = 5;
            const int rightMargin = 5;
            
            this.ConfigureMoveableDialog(0, 0, width, height, "Debug Timings");

            // Controls span the dialog between 5-pixel margins: 320 - 10 = 310 pixels.
            var controlWidth = width - (leftMargin + rightMargin);

            var font = iFonts.Tahoma14;
            var scrollablePanelHeight = 300;

            var x = leftMargin;
            var y = this._titleBar.Bottom + 5;
            var controlHeight = iButton.StandardHeight;
            var labelHeight = this._labelHeight;

            // Column layout puts milliseconds at x = 5 and names at x = 90; the tick uses the same
            // positions for its rows.
            _msecXPos = x;
            _captionXPos = x + 85;
            this.AddControl(new iLabel("msec", new System.Drawing.Rectangle(_msecXPos, y, 100, labelHeight), 5, iFonts.Tahoma11Bold));
            this.AddControl(new iLabel("Name", new System.Drawing.Rectangle(_captionXPos, y, 200, labelHeight), 5, iFonts.Tahoma11Bold));
            y += labelHeight + 2;
            
            // Holds the per-event rows that each tick clears and refills; the memory and error
            // labels sit 5 pixels below it.
            this.MainScrollPanel = new ScrollablePanel(this, x, y, controlWidth, scrollablePanelHeight);
            
            y = this.MainScrollPanel.Bottom + 5;
            this._label1 = this.AddControl(new iLabel("SYS: {ram}", new System.Drawing.Rectangle(x, y, 120, labelHeight), 5, iFonts.Tahoma12));
            x = _label1.Right + 15;
            this._label2 = this.AddControl(new iLabel("GC: {ram}", new System.Drawing.Rectangle(x, y, 110, labelHeight), 5, iFonts.Tahoma12));
            x = _label2.Right + 15;
            this._label3 = this.AddControl(new iLabel("Err: 0", new System.Drawing.Rectangle(x, y, 90, labelHeight), 5, iFonts.Tahoma12));

            this._OnConstruct();
        }

        protected override bool _OnShowing()
        {
            DebugTimer.Enabled = true;
            // A new timer is created on every showing; it is the object that _OnClosed locks on
            // and disposes.
            this._timer  = new lorriRo.Application.Timer("DebugTimings", 500, Timer1_Tick);
            this._timer.Enabled = true;
            return base._OnShowing();
        }

        protected override void _OnClosed()
        {
            // Takes the same lock on _timer as the tick body before the timer is disabled,
            // disposed and cleared.
            Lock.Execute(this._timer, "DebugTimingsFrm._OnClosed", delegate()
            {
                this._timer.Enabled = false;
                this._timer.Dispose();
                this._timer = null;
                DebugTimer.Enabled = false;
            }, 300);
            base._OnClosed();
        }

        private void Timer1_Tick(object sender, EventArgs e)
        {
            try
            {
                if (this._isTimerTickInProgress)
                {
                    return;
                }
                this._isTimerTickInProgress = true;

                // Ticks do nothing while DebugTimer is off.
                if (!DebugTimer.Enabled)
                {
                    return;
                }

                Lock.Execute(_timer, "DebugTimingsFrm.Timer1_Tick", delegate()
                {
                    try
                    {
                        // Available system memory in megabytes, rounded to three places:
                        // 52,428,800 bytes gives 50.
                        double mbAvailableRam = Math.Round(Platform.Memory.AvailableBytes() / (1024.0 * 1024.0), 3);
                        // Passing false reads the managed heap size without forcing a collection.
                        long totalMemory = GC.GetTotalMemory(false);
                        double mbTotalMemory = Math.Round(totalMemory / (1024.0 * 1024.0), 3);
                        this._label1.Text = "SYS:" + mbAvailableRam.ToString() + "M";
                        this._label2.Text = "GC:" + mbTotalMemory.ToString() + "M";

                        var color = iColors.UI.LabelText;
                        // A drop in managed memory since the previous tick colours this refresh's
                        // text red.
                        if (totalMemory < this._lastTotalMemory)
                        {
                            color = iColors.Red;
                        }
                        this._lastTotalMemory = totalMemory;

                        // The prefix changes from Err: to * while the logger reports an error
                        // state, followed by the same counter.
                        if (Log.Exceptions.LoggingError) 
                        {
                            this._label3.Text = "*" + Log.Exceptions.ErrorCounter;
                        }
                        else
                        {
                            this._label3.Text = "Err:" + Log.Exceptions.ErrorCounter;
                        }
                        
                        // Names are copied and sorted so rows appear in alphabetical order;
                        // TryGetValue below skips any name that is no longer in the dictionary
                        // when it is looked up.
                        List<string> keys = new List<string>(DebugTimer.TimedEvents.Keys);
                        keys.Sort();

                        var labelY = 0;

                        // Previous rows are discarded and the panel is rebuilt from y = 0 on every
                        // tick.
                        this.MainScrollPanel.ClearControls();

                        if (!String.IsNullOrEmpty(DebugTimer.LogMsg))
                        {
                            this.MainScrollPanel.AddDrawnControl(new iLabel(DebugTimer.LogMsg, new System.Drawing.Rectangle(_captionXPos, labelY, 400, _labelHeight), 5, iFonts.Tahoma12Bold, textColor: color));
                            labelY += this._labelHeight;
                        }

                        // With the positions from OnConstruct, the milliseconds column is 90 - 5 -
                        // 5 = 80 pixels wide; the name column takes the rest of the form width,
                        // less the scrollbar and 5 pixels.
                        var msecWidth = this._captionXPos - this._msecXPos - 5;
                        var captionWidth = this.Width - this._captionXPos - this.MainScrollPanel.Scrollbar.Width - 5;
                        var renderFrame = AviationMap.Instance.RenderGisMapCount;

                        foreach (string name in keys)
                        {
                            if (DebugTimer.TimedEvents.TryGetValue(name, out DebugTimer.TimedEventsItem timedEventItem))
                            {
                                // Shown as average/maximum, for example 12/40.
                                string avgMax = timedEventItem.GetAverageMsec() + "/" + timedEventItem.MaxValue;
                                // Rows whose stored frame is more than 20 render frames behind the
                                // current count turn dim; the name carries that gap in brackets,
                                // as in Layers[25].
                                var textColor = ((renderFrame - timedEventItem.RenderFrame) > 20) ? this._oldColor : color;
                                this.MainScrollPanel.AddDrawnControl(new iLabel(avgMax, new System.Drawing.Rectangle(_msecXPos, labelY, msecWidth, this._labelHeight), 0, iFonts.Tahoma12, textColor: textColor));
                                this.MainScrollPanel.AddDrawnControl(new iLabel($"{name}[{renderFrame - timedEventItem.RenderFrame}]", new System.Drawing.Rectangle(_captionXPos, labelY, captionWidth, this._labelHeight), 0, iFonts.Tahoma12, textColor: textColor));
                                labelY += this._labelHeight;
                            }
                        }
                        // Both the scroll panel and the form's drawn panel are redrawn so that the
                        // new rows and the updated memory labels appear.
                        this.MainScrollPanel.Draw("DebugTimings-Update");
                        this.DrawnPanel.Draw("DebugTimings-Update");
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged here rather than thrown out of the timer callback.
                        Log.Error("DebugTimings.Timer1_Tick() - exception: {0}", ex);
                    }
                }, 300);
            }
            finally
            {
                // Cleared on every exit path, including the early returns above.
                this._isTimerTickInProgress = false;
            }
        }
    }
}
