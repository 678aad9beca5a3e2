/*
 * Turns vertical drag input into a scroll velocity that keeps moving ScrollY after release and
 * slows down over time. ProcessMouseDown resets the velocity and records where the drag started.
 * Each ProcessMouseMove measures pixels per second from Environment.TickCount stamps and blends
 * that into _scrollVelocity. ProcessMouseUp discards velocity that is slow or stale.
 * _ProcessVelocity, called from timer_Tick, moves ScrollY by velocity times elapsed time, decays
 * the velocity and eases back any overshoot past 0 or MaxValue.
 */
using System;

namespace lorriRo.Controls
{
	internal class FlickGestureHandler
	{
		#region - VScrollbar -

		public class VScrollbar
		{
			public bool IsMouseDown;
			public bool IsBeyondBounds;
			public int Value = 40;
			public int TargetValue = 50;
			public int MaxValue = 100;
		}

		#endregion

		#region - Private Members -

		/// <summary>
		/// Sentinel values such as -1, int.MaxValue and int.MinValue in these fields mean "no
		/// reading yet" or "already handled".
		/// </summary>
		private int _maxYValue = -1;
		private int _lastMouseMovePosY;
		private int _lastMouseMoveTicks;
		private int _lastMouseMoveElapsedTicks;
		private int _lastMouseMoveOffsetY;
		private VScrollbar _vScrollbar = new VScrollbar();

		private int _lastYScrollWithMouseDown = int.MaxValue;
		private int _ticksOfLastMouseMove = -1;
		private int _tickWhenCurrentVelocityBecameZero = -1;


		internal float _scrollVelocity;
		private ITimer _scrollTimer;
		private bool _isMouseDown;
		private int _mouseDownInitialScrollValue;
		private int _mouseDownY;
		private bool _hasScrollVelocity;
		private bool _isProcessingVelocity;
		private int _lastProcessVelocityTicks = -1;

		public int ScrollY;

		#endregion

		#region - Constructor / D'tor -

		public FlickGestureHandler()
		{
			if (_scrollTimer == null)
			{
				_scrollTimer = null;
			}
		}

		~FlickGestureHandler()
		{
			if (_scrollTimer != null)
			{
				// Dispose disables and releases the timer and nulls the field, so a second call
				// does nothing.
				Dispose();
			}
		}

		#endregion

		#region - Public Methods -

		public void Dispose()
		{
			if (_scrollTimer != null)
			{
				_scrollTimer.Enabled = false;
				_scrollTimer.Dispose();
				_scrollTimer = null;
			}
		}

		#endregion

		#region - Private Methods -

		private void timer_Tick(object sender, EventArgs e)
		{
			_ProcessVelocity();
		}

		public void ProcessMouseDown(int x, int y)
		{
			_isMouseDown = true;
			_lastProcessVelocityTicks = Environment.TickCount;
			_lastMouseMovePosY = y;
			_scrollVelocity = 0;
			_mouseDownInitialScrollValue = _vScrollbar.Value;
			_mouseDownY = y;
		}

		public void ProcessMouseUp(int x, int y)
		{
			int currentTicks = Environment.TickCount;

			// Whenever we get a mouse up, we should really check and see.
			// If more than 0.15 seconds has elapsed since the last
			// mouse-move event, then reset the scroll velocity to 0.

			if (currentTicks - _lastMouseMoveTicks > 150)
			{
				_scrollVelocity = 0;
			}

			// Flicks under 120 px/s are dropped entirely rather than drifting slowly.
			if (Math.Abs(_scrollVelocity) < 120)
				_scrollVelocity = 0;

			_isMouseDown = false;
		}

		public void ProcessMouseMove(int x, int y)
		{
			int offsetY = y - _lastMouseMovePosY;
			int currentTicks = Environment.TickCount;

			int elapsed = currentTicks - _lastMouseMoveTicks;

			// For some weird reason, heavy on the right menu scrolling leads to elapsed == 0.  
			// Trap that and work around it.

			if (elapsed == 0)
			{
				// When two move events share a tick, the previous move's elapsed time (at least
				// one tick) is used as the divisor so the division in _FindMouseVelocity never
				// sees zero. The offset is also carried over so the distance still covers both events.
				elapsed = Math.Max(1, _lastMouseMoveElapsedTicks);
				// Carrying the offset over means the next event that has its own tick measures
				// distance across both events.
				offsetY += _lastMouseMoveOffsetY;
			}

			int newVelocity = _FindMouseVelocity(y, _lastMouseMovePosY, elapsed);

			// The current velocity is cleared only after zero readings continue for more than 100
			// ticks, so one still sample does not stop the scroll.
			if (newVelocity == 0 && _scrollVelocity != 0)
			{
				if (_tickWhenCurrentVelocityBecameZero == -1)
					_tickWhenCurrentVelocityBecameZero = currentTicks;
				else if (currentTicks - _tickWhenCurrentVelocityBecameZero > 100)
					_scrollVelocity = 0;
			}
			else
			{
				_tickWhenCurrentVelocityBecameZero = -1;
			}

			// Weighted average with three quarters on the newest sample, for example new 2000 and
			// old 400 give (6000 + 400) / 4 = 1600.
			_scrollVelocity = (3 * newVelocity + _scrollVelocity) / 4;

			_lastMouseMovePosY = y;
			_lastMouseMoveOffsetY = offsetY;
			_lastMouseMoveTicks = currentTicks;
			_lastMouseMoveElapsedTicks = elapsed;
		}

		private void _OnMouseIsDownButStationary()
		{
		}
		private void _OnVelocityDroppedToZero()
		{
		}

		private void _ProcessVelocity()
		{
			// Re-entry guard, cleared in the finally block even when an exception is logged.
			if (_isProcessingVelocity)
				return;

			try
			{
				_isProcessingVelocity = true;

				if (_isMouseDown || _vScrollbar.IsMouseDown)
				{
					AviationMap.SetEarliestTimeForNextRender("FlickGH.ProcVel.MouseDown", 250);
					// While held, -1 here makes a same-tick move in ProcessMouseMove divide by
					// Math.Max(1, -1) = 1.
					_lastMouseMoveElapsedTicks = -1;

					int ticks = Environment.TickCount;
					_lastProcessVelocityTicks = ticks;

					if (_lastYScrollWithMouseDown == ScrollY)
					{
						// Once ScrollY has stayed put for more than 120 ticks while held, velocity
						// is zeroed a single time; int.MinValue blocks repeats until ScrollY
						// changes again.
						if (ticks - _ticksOfLastMouseMove > 120 && _ticksOfLastMouseMove != int.MinValue)
						{
							_scrollVelocity = 0;
							_OnMouseIsDownButStationary();
							_ticksOfLastMouseMove = int.MinValue;
						}
					}
					else
					{
						_ticksOfLastMouseMove = ticks;
						_lastYScrollWithMouseDown = ScrollY;
					}
					return;
				}

				if (_scrollVelocity != 0 || _vScrollbar.IsBeyondBounds)
				{
					AviationMap.SetEarliestTimeForNextRender("FlickGH.ProcVel-Scrolling", 250);
					// IsBeyondBounds keeps this branch running even at zero velocity so the
					// overshoot keeps easing back.
					double fraction = _vScrollbar.IsBeyondBounds ? 0.012 : 0.5;
					
					_hasScrollVelocity = true;

					int nowTicks = Environment.TickCount;
					int elapsed = nowTicks - _lastProcessVelocityTicks;
					// A zero interval leaves the stamp unchanged so the next call measures the
					// full time.
					if (elapsed == 0)
						return;
					_lastProcessVelocityTicks = nowTicks;

					// Velocity is in pixels per second, for example 20 ms at 1600 gives
					// round(32000 / 1000) = 32 pixels.
					int newPosition = (int) Math.Round((elapsed * _scrollVelocity) / 1000);
					// (fraction = 0.5 for normal velocity, 0.012 when beyond bounds)

					float xm = (float)Math.Pow(fraction, elapsed / 400.0);
					_scrollVelocity *= xm;

					// Subtracting means a downward drag (positive velocity) lowers ScrollY.
					int newScroll = ScrollY - newPosition;

					if (!_isMouseDown)
					{
						if (newScroll > _vScrollbar.MaxValue)
						{
							// Overshoot shrinks each step, for example 110 with MaxValue 100 gives
							// (10 - 1) * 0.966 → 8, so 108.
							int beyondMax = newScroll - _vScrollbar.MaxValue;
							beyondMax -= 1;
							beyondMax = (int)(beyondMax * xm);
							newScroll = _vScrollbar.MaxValue + beyondMax;
                        }
						else if (newScroll < 0)
						{
							// Mirror of the upper case, for example -10 becomes -(int)(9 * 0.966)
							// = -8.
							newScroll = -(int)((-newScroll - 1) * xm);
                        }
					}

					ScrollY = newScroll;

					// Below 42 px/s the fling stops outright instead of decaying forever.
					if (Math.Abs(_scrollVelocity) < 42)
					{
						_scrollVelocity = 0;
					}
				}
				else if (_hasScrollVelocity)
				{
					// _hasScrollVelocity makes _OnVelocityDroppedToZero run once per fling rather
					// than on every idle tick.
					_hasScrollVelocity = false;
					_OnVelocityDroppedToZero();
				}
				return;
			}
			catch (System.Exception ex)
			{
				Log.Error("FlickGestureHandler.ProcessVelocity() - failed with exception: {0}, {1}", _scrollVelocity, ex);
				return;
			}
			finally
			{
				_isProcessingVelocity = false;
			}
		}

		private int _FindMouseVelocity(int currentValue, int previousValue, int ticksElapsed)
		{
			int distance = currentValue - previousValue;
			// Integer division truncates, for example 30 pixels over 15 ticks gives 1000 * 30 / 15
			// = 2000.
			return 1000 * distance / ticksElapsed;
		}

		#endregion
	}
}
