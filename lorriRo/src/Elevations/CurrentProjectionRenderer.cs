/*
 * Draws the aircraft overlay on top of an already rendered vertical profile for the
 * current-projection route. Render maps the airplane altitude to a pixel row through the owning
 * renderer. It then draws a magenta climb projection and a blue level line from the plane, the
 * plane triangle, and vertical distance markers along the route. Render stores the plane position
 * in _xPlaneEnd and _yPlane, which _RenderPlane and _RenderDistanceMarker read, so those values
 * only hold inside a Render pass. All pixel scales come from the owner's last terrain processing.
 */
using System;
using lorriRo.Elevations;
using SkiaSharp;

namespace lorriRo.Elevations
{
    partial class VerticalProfileRenderer
    {
        /// <summary>
        /// Nested in the owning renderer so it can read private scales such as _xPixelsPerKFt and
        /// _pixelsPerSample; it draws into the owner's FinalG and FinalImage.
        /// </summary>
        public class CurrentProjectionRenderer
        {
            #region Configuration

            public iFont Font = iFonts.IsLayoutEnlarged ? iFonts.Tahoma14Bold : iFonts.Tahoma12;
            iPen _planeOutlinePenFull = iPens.Black_Width2;
            iPen _planeOutlinePen = iPens.Black;
            iBrush _planeFill = iBrush.Create(new iColor(iColors.Green_PlaneIcon, iColors.Green_Dim));

            iColor _distMarkerTextColor = new iColor(iColors.White, iColors.Gray);

            #endregion

            public readonly VerticalProfileRenderer Owner;
            public readonly RouteData.RouteData_CurrentProjection Data;
            int _xPlaneEnd;
            int _yPlane;

            public Distance DistanceToMarker;
            public double MinutesToMarker;

            public CurrentProjectionRenderer(VerticalProfileRenderer owner)
            {
                Owner = owner;
                // Data is null when the owner's route data is not a RouteData_CurrentProjection;
                // the owner only builds this renderer for the current-projection route type.
                Data = owner.Data as RouteData.RouteData_CurrentProjection;
                SetAirplaneIcon(CurrentState.Settings.PositionIcon);
            }

            public static void SetAirplaneIcon(string iconName)
            {
                
            }

            private static void _SetAirplaneIcon()
            {
            }

            SKPoint[] _planePolygon;

            public void Render()
            {
                // Relies on the enum order: VeryTallWide and every rating after it, including
                // FullForm, count as big and get thicker pens.
                bool isBig = (int)Owner.SizeRating >= (int)SizeRatingType.VeryTallWide;

                Altitude planeAlt = AviationMap.Instance.AirplaneAltitude;

                _yPlane = this.Owner.FindY(planeAlt);
                // The plane is drawn at the end of the owner's padding samples, not at the left
                // edge of the image.
                _xPlaneEnd = this.Owner.LeftMarginPixels_ZeroDistance;

                if (planeAlt.IsValid)
                {
                    if (Data.ClimbAmountPerSampleCount.IsValid)
                    {
                        // Projects the altitude reached after SampleCount samples; the unclamped
                        // lookup lets the line leave the image for steep climbs or descents
                        // instead of flattening at the edge.
                        var climbYPlane = Owner.FindY_NotClamped(planeAlt + Data.ClimbAmountPerSampleCount);
                        // SampleCount samples expressed in pixels, close to XMax: at about 1.995
                        // px per sample (510 units), 200 samples give 398 px.
                        var dx = SampleCount * Owner._pixelsPerSample._Units >> 8;
                        iPen pen;
                        if (isBig)
                            pen = iPens.DarkMagenta_Width3;
                        else
                            pen = iPens.DarkMagenta_Width2;

                        Owner.FinalG.DrawLine(pen, _xPlaneEnd, _yPlane, _xPlaneEnd + dx, climbYPlane);
                    }
                    // The blue horizontal line at the plane's altitude is added only when the
                    // climb amount is nonzero.
                    if (Data.ClimbAmountPerSampleCount._Feet != 0)
                    {
                        var blueCurrentPen = isBig ? iPens.Blue_Width3 : iPens.Blue_Width2;
                        Owner.FinalG.DrawLine(blueCurrentPen, _xPlaneEnd, _yPlane, Owner.Size.Width, _yPlane);
                    }

                    _RenderPlane(isBig);
                }

                //----------------------- distance markers

                this._RenderDistanceMarkers();
            }

            private void _RenderPlane(bool isBig)
            {
                int h = 10; //triangle height
                int w = 22; //triangle width

                // Only FullForm keeps the 10 by 22 triangle; every smaller rating shrinks it, and
                // ratings below VeryTallWide shrink it further.
                if ((int)Owner.SizeRating < (int)SizeRatingType.FullForm)
                {
                    if (isBig)
                    {
                        h = 7;
                        w = 14;
                    }
                    else
                    {
                        h = 5;
                        w = 10;
                    }
                }

                //triangle pointing left
                int baseX = _xPlaneEnd;
                int baseY = _yPlane;

                if (_planePolygon == null)
                    _planePolygon = new SKPoint[3];

                // The tip is one pixel right of the plane x, and the base lies w pixels to the
                // left, spanning h pixels above and below the altitude row.
                _planePolygon[0] = new SKPoint(baseX + 1, baseY);
                _planePolygon[1] = new SKPoint(baseX - w, baseY - h);
                _planePolygon[2] = new SKPoint(baseX - w, baseY + h);

                using (var path = new SKPath())
                {
                    path.AddPoly(_planePolygon, close: true);
                    Owner.FinalG.SKFillPolygon(_planeFill, path);
                    var pen = Owner.SizeRating == SizeRatingType.FullForm ? iPens.Black_Width2 : iPens.Black;
                    Owner.FinalG.SKDrawPolygon(pen, path);
                }
            }

            //----------------------- Render Distance Markers

            private void _RenderDistanceMarkers()
            {
                var data = Data;

                // Marker distance is 40% of the distance the route data covers; for example, 60 NM
                // covered puts the marker at 24 NM.
                var estDistanceFromDest = Distance.FromFeet((int)(data.DistanceCovered.Feet * 0.4));

                bool isFull = Owner.IsFullForm;
                DistanceToMarker = estDistanceFromDest;
                bool hasSpeed = data.TimeSpanCovered.IsValid;
                if (hasSpeed)
                    MinutesToMarker = data.TimeSpanCovered.ToMinutes()*0.4;
                if (isFull)
                {
                    var m = DistanceToMarker;
                    _RenderDistanceMarker(MinutesToMarker,m,timeEnabled: hasSpeed,showText:true);

                    // The second full-form marker sits at twice the first, 80% of the covered
                    // distance (48 NM in the 60 NM example), and shows no time.
                    m.Feet *= 2;
                    _RenderDistanceMarker(0,m, timeEnabled: false, showText: true);

                    // A zero-distance marker draws only the vertical line at the plane position.
                    _RenderDistanceMarker(0, Distance.Zero, timeEnabled: false, showText: false);
                } else
                {
                    _RenderDistanceMarker(MinutesToMarker, DistanceToMarker, timeEnabled: false, showText: !Owner.IsTiny);
                }
            }

            private void _RenderDistanceMarker(double minutesToMarker, Distance distanceToMarker, bool
                timeEnabled, bool showText)

            {
                // Distance is taken in 1024 ft units to match _xPixelsPerKFt; markers that land
                // within 3 px of the right edge are skipped.
                int x = _xPlaneEnd + ((Owner._xPixelsPerKFt._Units * (distanceToMarker.Feet >> 10)) >> 16);
                if (x > (Owner.Size.Width - 3))
                    return;

                int xText;
                string text = null;
                // Whole nautical miles beyond 600000 ft or outside FullForm, otherwise one
                // decimal.
                int decimalCount = distanceToMarker.Feet > 600000 || !Owner.IsFullForm ? 0 : 1;
                int labelHeight = 0; //only used if showing text                

                if (showText)
                {
                    if (timeEnabled && Owner.IsFullForm)
                    {
                        labelHeight = 7;
                        // From 30 minutes up the time is shown whole (45.6 gives 46); below that
                        // it has one decimal (12.34 gives 12.3).
                        string pattern = minutesToMarker >= 30.0 ? "#" : "0.0";
                        text = distanceToMarker.ToStringNM(decimalCount) + " (" + minutesToMarker.ToString(pattern) + " min)";
                    }
                    else if (Owner.IsFullForm)
                    {
                        labelHeight = 7;
                        text = distanceToMarker.ToStringNM(decimalCount);
                    }
                    else
                        text = ((int)Math.Round(distanceToMarker.InNauticalMiles)).ToString();
                }

                System.Drawing.Size size = this.Font.MeasureText(text);

                int labelPad = 2;

                //Calc the total label width. xText is made relative when drawing to offset the iFont rendering borders.
                int w = labelPad + labelPad + size.Width;

                // Vertical lines of labelled markers start below a label band of this height;
                // unlabelled ones run from the top.
                int h = iFonts.IsLayoutEnlarged ? 23 : 20;
                int labelTop = showText ? h : 0;

                // Centres the label on the marker, then shifts it left by any overflow past the
                // right edge: x 390, w 40 and image width 400 give 370, then 360.
                xText = x - (w / 2);
                int imageWidth = Owner.Size.Width;
                int overflow = xText + w - imageWidth;
                if (overflow > 0)
                    xText -= overflow;

                //draw the text and the vertical line.
                Owner.FinalG.DrawLine(iPens.Blue_Width1, x, labelTop, x, Owner.Size.Height);
                // The zero-distance marker never gets a label.
                if (showText && (distanceToMarker.Feet > 0))
                    Owner._DrawTextLabel(text, this.Font, Owner.FinalImage, _distMarkerTextColor,
                        xText + labelPad, labelHeight);
            }
        } //CurrentProjectionRenderer
    } //Renderer
}
