/*
 * Draws a vertical scrollbar into an offscreen bitmap from arrow and thumb images, then blits that
 * bitmap to the view. Value and TargetValue are turned into a thumb position by
 * _CalculateThumbPosition, using track sizes that _CalculateDimensions derives from Height and
 * Maximum. _drawImage is only created in _CalculateDimensions, so that method must run with a
 * nonzero size before anything is drawn. A mouse press is sorted into arrow, page or thumb
 * regions, and a timer repeats that action while the press lasts. Drawing is moved onto the UI
 * thread, and a blit that fails is retried on the next tick.
 */
using System;
using System.Drawing;
using lorriRo.Forms;

using static lorriRo.Forms._iForm;
using System.Reflection.Emit;

namespace lorriRo.Controls
{
	internal class VerticalScrollbar
			: UIImageView
			, IMouseEventListener
	{
		private ITimer _autoScrollTimer;
		public System.Drawing.Color BackColor;
		private ScrollablePanel _panel;
		private Bitmap _topArrowImg;
		private Bitmap _bottomArrowImg;
		private Bitmap _thumbTopImg;
		private Bitmap _thumbBottomImg;
		private Bitmap _thumbMiddleImg;
		private Bitmap _drawImage;
		/// <summary>
		/// Bottom edge of the up-arrow hit zone: the arrow image height plus ArrowYPad, so presses
		/// up to 3 pixels below the image still count as the arrow.
		/// </summary>
		private int _topArrowBottomY;
		private int _bottomArrowY;
		/// <summary>
		/// How far the thumb top can travel: _spanY minus the thumb height.
		/// </summary>
		private int _thumbYSpan;
		/// <summary>
		/// Track height between the two arrow images.
		/// </summary>
		private int _spanY;
		private int _thumbYOffset;
		internal int _thumbTopY;
		private int _thumbMiddleY;
		internal int _thumbFullHeight;
		private int _thumbMiddleHeight;
		private int _thumbBottomY;
		private const int ArrowYPad = 3;
		/// <summary>
		/// May lie outside 0..MaxValue (overscroll), while _value follows it only halfway beyond
		/// the ends; see TargetValue.
		/// </summary>
		private int _targetValue;
		private int _value;
		public const int MinValue = 0;
		public int LargeChange;
		public int SmallChange;
		private bool _isMouseDown;
		private int _thumbPressInitialThumbYOffset;
		private int _thumbPressAutoScrollTime;
		private MouseDownType _mouseDownType;
		private int _lastThumbTopYDrawn;
		/// <summary>
		/// Set by _DrawThumb; the hit test and the press highlight shift the thumb top up by this
		/// many pixels.
		/// </summary>
		private int _thumbTopExcess;

		UIView IMouseEventListener.View
		{
			get { return this; }
		}
		IPinchEventListener IMouseEventListener.PinchListener
		{
			get { return null; }
		}

		public bool Visible = true;
		
		public VerticalScrollbar(
			IForm parent
			, ScrollablePanel panel
			, bool isSlim
			)
			: base("VScroll")
		{
			_panel = panel;
			InitializeComponent(isSlim);
		}

		public void InitializeComponent(bool isSlim)
		{
			if (_topArrowImg != null) { return; }
			_Initialize(isSlim);
		}
		public void SetFrame(int x, int y, int width, int height)
		{
			this.Frame = new System.Drawing.Rectangle(x, y, width, height);
		}

		private int _maximum = 1000;
		private int _mouseDownY = -1;

		
		public bool IsDirty = true;
		
		private void OnBeforeDraw()
		{
		}
		private void BlitResult()
		{
			// When the blit is refused, the same method is queued for the next tick on the UI
			// thread. It keeps retrying until a blit succeeds.
			if (!base.BlitImage(_drawImage))
			{
				Platform.Instance.ExecuteOnNextTick( () =>UI.InvokeFromUI(
						"BlitToScreen-Retry"
						, BlitResult
						));
				return;
			}
		}

		iBrush _mouseDownBrush = iBrush.Create(iColor.FromGreyscale(192, 80));


		
		public System.Drawing.Size Size {
			get { return new System.Drawing.Size(this.Width, this.Height); }
			set { }
		}

		public int Width {
			get { return Frame.Width; }
		}

		public int Height {
			get { return Frame.Height; }
			set 
			{
				SetFrame(Left, Top, Width, value);
			}
		}
		public Graphics CreateGraphics()
		{
			return Graphics.FromImage(_drawImage);
		}
		
		public string Name
		{
			get { return "ScrollablePanel"; }
		}
		public Rectangle ScreenArea
		{
			get
			{
				// Frame is relative to the owner form, so the form's origin is added to get screen
				// coordinates.
				Rectangle area = this.Frame;
				if(_panel != null && _panel.OwnerForm != null) {
					var ownerFrame = _panel.OwnerForm.Frame;
					area.X += ownerFrame.X;
					area.Y += ownerFrame.Y;
				}
				return area;
			}
		}

		public void OnMouseDown(iMouseEventArgs e)
		{
			_OnMouseDown(e.Y);
		}
		public void OnMouseUp(iMouseEventArgs e)
		{
			_OnMouseUp(e.Y);
		}
		public void OnMouseMoved(iMouseEventArgs e)
		{
			_OnMouseMoved(e.Y);
		}

		public bool IsSlim
		{
			get;
			private set;
		}
		
		private IForm OwnerForm {
			get { return _panel.OwnerForm; }
		}
		public int MaxValue 
		{
			get;
			private set;
		}
		public bool IsBeyondBounds {
			get{
				return _value < 0 || _value > this.MaxValue;
			}
		}
		
		void _Initialize(bool isSlim)
		{
			this.IsSlim = isSlim;
			string nightMode = CurrentState.IsNightMode ? "_Night" : "";
			// Paths combine the slim or normal folder, an "s" prefix for slim images, and a
			// "_Night" suffix in night mode.
			string narrow = isSlim ? "VScrollbarSlim/" : "VScrollbar/";
			string s = isSlim ? "s" : "";
			
			this._topArrowImg = Bitmaps.LoadFromFile(Constants.ImagesDir+narrow + s+"UpArrow" + nightMode + ".png");
			this._bottomArrowImg = Bitmaps.LoadFromFile(Constants.ImagesDir+narrow + s+"DownArrow" + nightMode + ".png");
			this._thumbTopImg = Bitmaps.LoadFromFile(Constants.ImagesDir+narrow + s+"ThumbTop" + nightMode + ".png");
			this._thumbBottomImg = Bitmaps.LoadFromFile(Constants.ImagesDir+narrow + s+"ThumbBottom" + nightMode + ".png");
			this._thumbMiddleImg = Bitmaps.LoadFromFile(Constants.ImagesDir+narrow + s+"ThumbMiddle" + nightMode + ".png");
			_topArrowBottomY = _topArrowImg.Height + ArrowYPad;
			
			// The first repeat fires 250 ms after a press; the tick handler shortens it to 120 ms
			// for arrow repeats.
			this._autoScrollTimer = UI.Instance.CreateTimer("VScrollbar", 250, _autoScrollTimer_Tick);
		}
		public void Update()
		{
		}
		
		static iColor _bgColor = iColor.FromGreyscale(142, 42);
		static iBrush _bgBrush = iBrush.Create(_bgColor);
		static iColor _bgColorMouseDown = iColor.FromGreyscale(96, 12);
		static iBrush _bgBrushMouseDown = iBrush.Create(_bgColorMouseDown);
		
		public int TargetValue
		{
			get { return _targetValue; }
			set
			{
				if (_targetValue == value) { return; }

				_targetValue = value;

				int newValue = _targetValue;
				// Overscroll is damped to half. With MaxValue 600, a target of 700 gives
				// (700+600)>>1 = 650, and a target of -100 gives -50.
				if (_targetValue > this.MaxValue) { newValue = (_targetValue + this.MaxValue) >> 1; }
				else if (_targetValue < 0) { newValue = _targetValue >> 1; }

				if (newValue != _value)
				{
					_value = newValue;
					_OnValueChanged();
				}

			}
		}
		public int Value
		{
			get { return _value; }
			set
			{
				// Unlike TargetValue, this setter clamps, so Value can never reach an overscrolled
				// state. It also resets the target so both agree.
				value = MathUtil.Clamp(value, MinValue, this.MaxValue);

				if (_value == value) { return; }

				_value = value;
				_targetValue = value;


				_OnValueChanged();
			}
		}
		private void _OnValueChanged()
		{
			_CalculateThumbPosition();
			if (ValueChanged != null) { ValueChanged(this, EventArgs.Empty); }
			_Draw(true);
		}

		public event EventHandler ValueChanged;

		public int Maximum
		{
			get { return _maximum; }
			set
			{
				// Maximum is never smaller than the visible height, so MaxValue cannot go negative
				// this way.
				if (value < this.Size.Height) { value = Size.Height; }

				if (value == _maximum) { return; }

				_maximum = value;

				_CalculateDimensions();

				if (this.Size.Height > 0)
				{
					_Draw(true);
				}
			}
		}



		internal void _CalculateDimensions()
		{
			// A zero height would give a zero ratio and no bitmap, so the whole layout is skipped
			// until a height is set.
			if (this.Size.Height == 0) { return; }

			Size size = Size;

			//ensure fits "in" with other elements of the UI
			if (this.Size.Width > 2) { size.Width -= 2; }


			if ((_drawImage == null) || (_drawImage.Size != size))
			{
				if (this.Size.Width > 0)
				{
					_drawImage = new Bitmap(size.Width, size.Height, Bitmaps.PixelFormat, false);
				}
			}

			this._bottomArrowY = size.Height - _bottomArrowImg.Height - ArrowYPad;
			// Worked example: Height 400, Width 20, 16-pixel arrows. size becomes 18x400 and
			// _spanY = 368. With Maximum 1000, MaxValue = 600, SmallChange = 80 and LargeChange =
			// 400. The thumb height is round(368*0.4) = 147 and _thumbYSpan = 221.
			this._spanY = size.Height - _topArrowImg.Height - _bottomArrowImg.Height;

			if (_maximum < size.Height) { _maximum = size.Height; }

			this.MaxValue = this.Maximum - size.Height;
			this.SmallChange = size.Height / 5;
			this.LargeChange = size.Height;

			double ratio = ((double)size.Height / (double)this.Maximum);
			this._thumbFullHeight = (int)Math.Round((double)_spanY * ratio);

			this._thumbYSpan = _spanY - _thumbFullHeight;

			this._thumbMiddleHeight = _thumbFullHeight - (_thumbTopImg.Height + _thumbBottomImg.Height);
			if (_thumbMiddleHeight < 0) { _thumbMiddleHeight = 0; }

			_CalculateThumbPosition();

			// Re-clamps Value after a resize shrinks MaxValue. Going through the setter fires
			// ValueChanged if the value moves.
			Value = lorriRo.MathUtil.Clamp(Value, MinValue, MaxValue);
		}
		private void _CalculateThumbPosition()
		{
			// Integer math that truncates. Value 300 with _spanY 368 and Maximum 1000 gives 110,
			// so with a 16-pixel arrow the thumb top is at 126.
			this._thumbYOffset = _spanY * Value / this.Maximum;
			this._thumbTopY = _topArrowImg.Height + _thumbYOffset;
			this._thumbBottomY = _thumbTopY + _thumbFullHeight;
			_thumbMiddleY = (_thumbTopY + _thumbBottomY) / 2;
		}

		private int _CalculateValueFromThumbYOffset(int thumbYOffset)
		{
			thumbYOffset = MathUtil.Clamp(thumbYOffset, 0, _thumbYSpan);
			// Inverse of _CalculateThumbPosition, scaled to MaxValue. An offset of 110 of 221 with
			// MaxValue 600 gives round(298.6) = 299.
			int newValue = (int)Math.Round(((double)thumbYOffset / (double)_thumbYSpan) * MaxValue);

			return newValue;

		}

		

		public bool IsMouseDown
		{
			get { return _isMouseDown; }
		}
		private bool IsThumbPressed
		{
			get { return _mouseDownType == MouseDownType.Thumb; }
		}

		void _autoScrollTimer_Tick(object sender, EventArgs e)
		{
			if (_isMouseDown)
			{
				switch (_mouseDownType)
				{
					case MouseDownType.LargeChange:
						{
							// A page press held long enough jumps once: the timer stops, and the
							// thumb centre is moved to the press point.
							_autoScrollTimer.Enabled = false;

							int thumbOffset = this._mouseDownY - _topArrowImg.Height - _thumbFullHeight / 2;

							this.Value = _CalculateValueFromThumbYOffset(thumbOffset);
							// Re-sorts the press at the same point. Once the thumb is under the
							// pointer, this usually turns the press into a thumb drag. The timer
							// stays off because _isMouseDown is already true.
							_HandleMouseDown(_mouseDownY);

							return;
						}
					case MouseDownType.SmallDown:
						{
							_autoScrollTimer.Interval = 120;
							this.Value += this.SmallChange;

							return;
						}
					case MouseDownType.SmallUp:
						{
							_autoScrollTimer.Interval = 120;
							this.Value -= this.SmallChange;
							return;
						}
					default:
						{
							_autoScrollTimer.Enabled = false;
							return;
						}

				}
			}
			else
			{
				_autoScrollTimer.Enabled = false;
			}
		}

		internal void _OnMouseDown(int y)
		{
			_HandleMouseDown(y);
			_Draw(true);
		}
		internal void _OnMouseUp(int y)
		{
			_isMouseDown = false;
			_autoScrollTimer.Enabled = false;
			_Draw(true);

			if (MouseUp != null) { MouseUp(this); }
		}
		internal void _OnMouseMoved(int y)
		{
			if (_isMouseDown)
			{
				switch (_mouseDownType)
				{
					case MouseDownType.Thumb:
						{
							// Drag is measured from the original press point and thumb offset, not
							// from the last move, so rounding does not build up.
							int yDiff = y - _mouseDownY;

							int newThumbOffset = _thumbPressInitialThumbYOffset + yDiff;

							int newValue = _CalculateValueFromThumbYOffset(newThumbOffset);

							this.Value = newValue;

							break;
						}
					case MouseDownType.LargeChange:
						{
							// Tracks the pointer so that the pending timer jump targets where the
							// finger is now.
							_mouseDownY = y;
							break;
						}
				}

				// Only the thumb strip is repainted here, not the full bar.
				_UpdateDrawThumb();
			}
		}

		public event Action<VerticalScrollbar> MouseDown;
		public event Action<VerticalScrollbar> MouseUp;

		public void PageDown()
		{
			this.Value += this.LargeChange / 2;
			_Draw(true);
		}
		public void PageUp()
		{
			this.Value -= this.LargeChange / 2;
			_Draw(true);
		}

		private void _HandleMouseDown(int y)
		{
			bool wasAlreadyMouseDown = _isMouseDown;

			_isMouseDown = true;

			_mouseDownY = y;

			int thumbTop = _thumbTopY - this._thumbTopExcess;

			// The thumb hit zone reaches 12 pixels beyond each end. With the thumb at 126..273, y
			// < 114 pages up and y < 285 grabs the thumb.
			int up = thumbTop - 12;
			int down = _thumbBottomY + 12;

			if (MouseDown != null) { MouseDown(this); }

			// The up arrow is only checked while Value > 0. At the top, a press on the arrow falls
			// through to the later region checks.
			if ((Value > 0) && (y <= _topArrowBottomY))
			{
				_mouseDownType = MouseDownType.SmallUp;
				Value -= SmallChange;

			}
			else if (y < up)
			{
				_mouseDownType = MouseDownType.LargeChange;
				Value -= LargeChange;
			}
			else if (y < down)
			{
				_mouseDownType = MouseDownType.Thumb;
				_thumbPressInitialThumbYOffset = _thumbYOffset;
			}
			else if (y < this._bottomArrowY)
			{
				_mouseDownType = MouseDownType.LargeChange;
				Value += LargeChange;
			}
			else
			{
				_mouseDownType = MouseDownType.SmallDown;
				Value += SmallChange;
			}

			// The timer is only started by a new press, so the re-entry from the timer tick does
			// not restart it.
			if (!wasAlreadyMouseDown)
			{
				_autoScrollTimer.Interval = 250;
				_autoScrollTimer.Enabled = true;
			}
		}


		
		
		internal void _Draw(bool forced)
		{
			// Off the UI thread, the draw is posted to run there instead of running inline.
			if(CurrentState.IsUIThread) {
				_2Draw(forced);
			}
			else {
				UI.InvokeAsyncFromUI("VertScrollBar.Draw", () =>
					_2Draw(forced)
					);
			}
		}

		private void _2Draw(bool forced)
		{
			
			if (forced || IsDirty)
			{
				OnBeforeDraw();

				// Without a bitmap, an empty task is posted to the UI and the method returns
				// without blitting.
				if (_drawImage == null) 
				{
					UI.InvokeFromUI("EmptyTask-ToPreventAndroidFlicker", () => { });
					return; 
				}

				IsDirty = false;
				using (Graphics g = Graphics.FromImage(_drawImage))
				{
					if (this.MaxValue <= 0)
					{
						//Running it empty like this - doesn't make sense to show the scrollbar whe it's not needed
						g.Clear(this._panel.BackColor);
					}
					else
					{
						iColor bgColor = _isMouseDown ? _bgColorMouseDown : _bgColor;
						g.Clear(bgColor);

						_DrawThumb(g);

						g.DrawImage(this._topArrowImg, 
							new System.Drawing.Rectangle(0, 0, _topArrowImg.Width, _topArrowImg.Height),
							new System.Drawing.Rectangle(0, 0, _topArrowImg.Width, _topArrowImg.Height),
							GraphicsUnit.Pixel, true);

						int y = _drawImage.Height - _bottomArrowImg.Height;
						g.DrawImage(this._bottomArrowImg,
							new System.Drawing.Rectangle(0, y, _bottomArrowImg.Width, _topArrowImg.Height),
							new System.Drawing.Rectangle(0, 0, _bottomArrowImg.Width, _bottomArrowImg.Height),
							GraphicsUnit.Pixel, true);
					}
				}

			}

			// Runs even when nothing was redrawn, so a blit still happens on every call.
			UI.InvokeFromUI("VertSB.Blit", BlitResult);
		}

		private void _UpdateDrawThumb()
		{
			using (Graphics g = Graphics.FromImage(_drawImage))
			{
				int lastThumbTopYDrawn = this._lastThumbTopYDrawn;
				this._DrawThumb(g);

				// If the thumb did not move, no stale strip is left to clear and no blit is
				// needed.
				if (lastThumbTopYDrawn == _thumbTopY) { return; }

				Rectangle rect;
				// Moving down uncovers the strip above the new top: old 100, new 126 fills y
				// 100..126. Moving up uncovers the strip below the new bottom: new top 100 with
				// height 147 fills 247..273.
				if (lastThumbTopYDrawn < _thumbTopY)
				{
					rect = new Rectangle(0, lastThumbTopYDrawn, this.Width, _thumbTopY - lastThumbTopYDrawn);
				}
				else
				{
					int newBottom = _thumbTopY + _thumbFullHeight;
					rect = new Rectangle(0, newBottom, this.Width, lastThumbTopYDrawn - _thumbTopY);
				}

				if (_isMouseDown)
				{
					g.FillRectangle(_bgBrushMouseDown, rect);
				}
				else
				{
					g.FillRectangle(_bgBrush, rect);
				}

			}
			// Blits directly rather than through UI.InvokeFromUI, as _2Draw does.
			BlitResult();
		}

		private void _DrawThumb(Graphics g)
		{
			_lastThumbTopYDrawn = _thumbTopY;

			//Draw Top
			int thumbYTop = _thumbTopY;
			g.DrawImage(_thumbTopImg,
				new System.Drawing.Rectangle(0, thumbYTop, _thumbTopImg.Width, _thumbTopImg.Height),
				new System.Drawing.Rectangle(0, 0, _thumbTopImg.Width, _thumbTopImg.Height),
				GraphicsUnit.Pixel, true);
			thumbYTop += _thumbTopImg.Height;
			int middleRemaining = _thumbMiddleHeight;

			// Pixels by which one middle tile is taller than the space for it. A 12-pixel tile
			// with 5 pixels of middle gives 7, and 0 pixels of middle gives the full tile height.
			_thumbTopExcess = Math.Max(0, _thumbMiddleImg.Height - _thumbMiddleHeight);

			while (middleRemaining > 0)
			{
				if (middleRemaining >= _thumbMiddleImg.Height)
				{

					g.DrawImage(_thumbMiddleImg,
						new System.Drawing.Rectangle(0, thumbYTop, _thumbMiddleImg.Width, _thumbMiddleImg.Height),
						new System.Drawing.Rectangle(0, 0, _thumbMiddleImg.Width, _thumbMiddleImg.Height),
						GraphicsUnit.Pixel, true);

					middleRemaining -= _thumbMiddleImg.Height;
					thumbYTop += _thumbMiddleImg.Height;
				}
				else if (middleRemaining > 0)
				{
					// The last tile is drawn whole but moved up to overlap the one before it. With
					// a 30-pixel middle and 12-pixel tiles, two full tiles cover 24. The third
					// starts 6 pixels higher, so it still ends at 30.
					int partialRemains = _thumbMiddleImg.Height - middleRemaining;
					thumbYTop -= partialRemains; //we want to overflow the bottom
					middleRemaining += partialRemains; //and thus we need to paint more middle!

					g.DrawImage(_thumbMiddleImg,
						new System.Drawing.Rectangle(0, thumbYTop, _thumbMiddleImg.Width, middleRemaining),
						new System.Drawing.Rectangle(0, 0, _thumbMiddleImg.Width, middleRemaining),
						GraphicsUnit.Pixel, true);

					thumbYTop += middleRemaining;
					middleRemaining = 0;
				}
			}

			g.DrawImage(_thumbBottomImg,
				new System.Drawing.Rectangle(0, thumbYTop, _thumbBottomImg.Width, _thumbBottomImg.Height),
				new System.Drawing.Rectangle(0, 0, _thumbBottomImg.Width, _thumbBottomImg.Height),
				GraphicsUnit.Pixel, true);

			if (_isMouseDown)
			{
				// The press overlay is inset 2 pixels from the left and 4 from each end. It is
				// extended upward by _thumbTopExcess.
				Rectangle highlightRect = new Rectangle(2, _thumbTopY+4 - _thumbTopExcess, this.Width-5 , _thumbFullHeight-8+_thumbTopExcess);
				g.FillRectangle(_mouseDownBrush, highlightRect);
			}
		}

		public enum MouseDownType
		{
			SmallUp,
			SmallDown,
			LargeChange,
			Thumb,
		}
	}

}
