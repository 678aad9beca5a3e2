/*
 * A button drawn entirely from bitmaps loaded out of the images directory. The normal image is
 * required and sets the button's size. _Disabled and _Pressed variants are loaded only if their
 * files exist. On each draw the image is chosen from the enabled and pressed state, falling back
 * to the normal image. When HasBorder is set, an inset outline is added while a qualified press is
 * held.
 */
namespace lorriRo.Controls
{
  using System;
  using System.Drawing;
  using Microsoft.Maui.Graphics;
  using static lorriRo.AviationMap;
  using static lorriRo.Utilities;


  
    ///===========================================================================
    /// <summary>iImageButton is a Button made entirely out of one or more transparent
    /// images.  It can have "normal", "pressed" and "disabled"
    /// images.
    /// </summary>
    ///===========================================================================
    internal class iImageButton : iControl
  {
    #region MEMBERS

    public Bitmap NormalImage;
    public Bitmap PressedImage;
    public bool HasBorder = false;
    public static iPen MouseDownOutline
      = new iPen(new iColor(iColors.Black), 4, false);
    public Bitmap DisabledImage;

    #endregion

    #region CONSTRUCTOR
    public iImageButton(String name, String imageFilename, Int32 x, Int32 y)
    {
      this.Name = name;
      this.IsClickable = true;
      this.HasBorder = false;
      // imageFilename is appended directly to the directory, with no separator added.
      string filenameBase = Constants.ImagesDir + imageFilename;
      this.NormalImage = Bitmaps.LoadFromFile(filenameBase);
      if(this.NormalImage == null)
      {
        Log.Error("Failed to create DrawnImageButton, image not found: {0}", imageFilename);
        // Returning here skips Init, so the frame stays an empty rectangle and every image field
        // stays null.
        return;
      }
      // Variant paths replace ".png", so "Home.png" becomes "Home_Disabled.png". A name without
      // ".png" is returned unchanged, and the normal file is then loaded again as the variant.
      string disabledImage = filenameBase.Replace(".png", "_Disabled.png");
      if(System.IO.File.Exists(disabledImage))
      {
        this.DisabledImage = Bitmaps.LoadFromFile(disabledImage);
      }
      string pressedImage = filenameBase.Replace(".png", "_Pressed.png");
      if(System.IO.File.Exists(pressedImage))
      {
        this.PressedImage = Bitmaps.LoadFromFile(pressedImage);
      }
      // The frame takes the normal image's pixel size. Init falls back to iFonts.UI.Control for
      // the null font and stores empty text.
      System.Drawing.Rectangle rect = new System.Drawing.Rectangle(x, y, this.NormalImage.Width, this.NormalImage.Height);
      this.Init(null, null, rect, null, null);
    }
    #endregion

    protected override void OnDraw(Graphics g, Bitmap bitmap, Int32 x, Int32 y)
    {
      this.LocationOffset = new System.Drawing.Point(x, y);
      System.Drawing.Rectangle destRect =
        new System.Drawing.Rectangle(this._frame.X + x, this._frame.Y + y, this._frame.Width, this._frame.Height);

      Bitmap imgToUse = null;
      if(this.Enabled == false)
      {
        imgToUse = DisabledImage;
      }
      else if(this.IsMouseDown)
      {
        imgToUse = PressedImage;
      }
      else
      {
        imgToUse = NormalImage;
      }
      // A missing variant falls back to the normal image.
      if(imgToUse == null)  // fail-safe
      {
        imgToUse = NormalImage;
      }
      // The image is drawn into destRect, so the x/y offset is applied to it as it is to the
      // outline.
      g.DrawImage(imgToUse, destRect, true);

      if(this.HasBorder && iImageButton.MouseDownOutline != null)
      {
        // The outline shows only while the press is still a click candidate; moving beyond
        // MaxClickMoveDistanceSquared disqualifies the click and removes it.
        if(this.IsMouseDown && this._isClickDisqualified == false)
        {
          System.Drawing.Rectangle outline = destRect;
          // This insets the outline 2 pixels on each side: a 40x40 destination at (10,10) becomes
          // 36x36 at (12,12).
          outline.Width -= 4;
          outline.Height -= 4;
          outline.X += 2;
          outline.Y += 2;
          g.DrawRectangle(iImageButton.MouseDownOutline, outline);
        }
      }
    }
  }
}
