/*
 * Holds three parts of the route planner: the settings form's lifecycle and data binding, an
 * altitude range packed into two ushorts, and the Shape polygon built from GeoShape parts and
 * airspace limits. The form registers itself as the active instance when shown, copies Settings
 * into its controls on a deferred refresh, follows aircraft profile changes while open, and saves
 * Settings as a string when closed. Shape keeps its vertices in a list and renumbers their Index
 * fields after every insert, removal, reversal or swap. A 16-way tree of group bounds lets bounded
 * queries skip whole groups of points. Its repair routines sum the outline's turn angles to decide
 * whether to reverse it, swap a reverse loop or cut a loop at a segment intersection, and
 * recalculate the vertices after each change.
 */
using static lorriRo.IntegerFloats;
using lorriRo.Controls;
using lorriRo.Forms;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static lorriRo.Winds;
using static lorriRo.RealPlan;

namespace lorriRo
{
    public partial class RealPlan
    {
        internal partial class SettingsForm : iForm
        {
            public static int WaitCounts = 0;

            private static readonly iBrush SliderBackgroundBrush = iBrush.Create(new iColor(iColors.Gray_Light, iColors.Gray_Dark));

            private static readonly iFont s_LabelFont = iFonts.Tahoma14;
            private static readonly iFont s_ValueFont = iFonts.Tahoma14Bold;
            private static readonly iFont s_ValueFont_Disabled = iFonts.Tahoma14;

            private static readonly iBrush s_EnabledBrush = iBrush.Create(new iColor(iColors.White, iColors.Gray_Darkest));
            private static readonly iBrush s_EnabledFocusedBrush = iBrush.Create(new iColor(iColors.Yellow_VeryPale, iColors.Black));
            private static readonly iBrush s_DisabledNightBrush = iBrush.Create(iColors.Gray_Darker2);

            /// <summary>
            /// Clears the flag on the previously focused box, so at most one box tracked here is
            /// marked focused. The box is stored in _lastFocusTextBox, which OnBindFormData checks
            /// to decide where the minimum fuel comes from. CaptureMinFuelRatio runs on every focus
            /// change, before the newly focused box is edited.
            /// </summary>
            void _ChangeFocusBox(iTextBox tb)
            {
                if (_lastFocusTextBox != null)
                {
                    _lastFocusTextBox.IsFocused = false;
                }
                tb.IsFocused = true;
                _lastFocusTextBox = tb;
                this.Settings.CaptureMinFuelRatio();
            }
            /// <summary>
            /// Controls that are not iTextBox are ignored. For a text box, focus moves first and
            /// then the action runs with false as its second argument.
            /// </summary>
            void _OnFieldClicked(iControl ctrl, Action<iControl, bool> action)
            {
                iTextBox? tb;
                if ((tb = ctrl as iTextBox) == null)
                {
                    return;
                }
                this._ChangeFocusBox(tb);
                action(tb, false);
            }

            /// <summary>
            /// ActiveInstance is cleared only when it still points at this form, so closing an
            /// older form cannot clear a newer one. Every close writes Settings.ToSaveString() into
            /// the stored options and saves them.
            /// </summary>
            protected override void _OnClosed()
            {
                base._OnClosed();
                if (SettingsForm.ActiveInstance == this)
                {
                    SettingsForm.ActiveInstance = null;
                }
                CurrentState.Settings.RealPlanOptions = this.Settings.ToSaveString();
                CurrentState.Settings.Save();
            }

            /// <summary>
            /// ActiveInstance is set and the slider index is chosen before BindFormData, so the
            /// first binding already sees the matching time slot.
            /// </summary>
            protected override bool _OnShowing()
            {
                SettingsForm.ActiveInstance = this;
                _SetSliderTimerIndexToClosestIndex();
                BindFormData();
                return base._OnShowing();
            }

            /// <summary>
            /// Picks the slider entry whose value is closest to the route's start offset from the
            /// winds forecast, using the database's FindClosestTimeIndex.
            /// </summary>
            void _SetSliderTimerIndexToClosestIndex()
            {
                SliderTime.SelectionIndex = Winds.Database.Instance.FindClosestTimeIndex(CurrentState.FlightPlan.Route.StartMinutesOffsetFromWindsForecast, SliderTime.Values);
            }

            /// <summary>
            /// Drops the static ActiveInstance reference if it points at this form, so the static
            /// field never keeps a disposed form.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (this == SettingsForm.ActiveInstance)
                {
                    SettingsForm.ActiveInstance = null;
                }
                base.Dispose(disposing);
            }

            /// <summary>
            /// The refresh is handed to ExecuteOnNextTick rather than run inline. The two handlers
            /// subscribed here are removed again in _OnClosing. SetDefaultValues is skipped when
            /// Settings is null.
            /// </summary>
            protected override void _OnShown()
            {
                base._OnShown();
                _RefreshForm();
                AircraftProfileForm.OnFormClosed += AircraftProfile_CurrentChanged;
                AircraftProfile.CurrentChanged += AircraftProfile_CurrentChanged;
                this.Settings?.SetDefaultValues(AircraftProfile.Current);
            }
            /// <summary>
            /// Removes the handlers added in _OnShown. Without this, the static events would keep a
            /// reference to the closed form and keep calling into it.
            /// </summary>
            protected override void _OnClosing()
            {
                AircraftProfileForm.OnFormClosed -= AircraftProfile_CurrentChanged;
                AircraftProfile.CurrentChanged -= AircraftProfile_CurrentChanged;
                base._OnClosing();
            }

            /// <summary>
            /// Bound both to profile changes and to the profile form closing. While the form is
            /// visible, it reapplies the new profile's defaults and queues a refresh. Otherwise it
            /// detaches itself from OnFormClosed only.
            /// </summary>
            void AircraftProfile_CurrentChanged(AircraftProfile acp)
            {
                if (this.Visible)
                {
                    this.Settings.SetDefaultValues(acp);
                    _RefreshForm();
                }
                else
                {
                    AircraftProfileForm.OnFormClosed -= AircraftProfile_CurrentChanged;
                }
            }

            /// <summary>
            /// Several calls made in the same tick each queue their own __RefreshForm; the work
            /// runs later through Platform.Instance.
            /// </summary>
            protected void _RefreshForm()
            {
                Platform.Instance.ExecuteOnNextTick(__RefreshForm);
            }
            /// <summary>
            /// Order matters: the aircraft change is applied to Settings and validated before
            /// BindFormData copies values into the text boxes. Only then are the panels drawn and
            /// the form refreshed.
            /// </summary>
            void __RefreshForm()
            {
                this.Settings.HandleChangedAircraft();

                this._ValidateFormData();

                BindFormData();
                DrawnPanel.Draw("_DrawForm");
                MainScrollPanel.Draw("_DrawForm");
                this.Refresh();
            }
            /// <summary>
            /// Keeps minimum fuel and minimum fuel minutes in step, depending on which box was last
            /// focused. It then copies every setting into its control.
            /// </summary>
            protected override void OnBindFormData()
            {
                base.OnBindFormData();

                // When the minutes box holds focus, the minutes are taken as the source. With 45
                // minutes and a burn rate of 12, FuelMinimum becomes 45 * (12 / 60) = 9.
                if (this._lastFocusTextBox == this._txtFuelMinTime)
                {
                    this.Settings.FuelMinimum = this.Settings.FuelMinimumMinutes * (AircraftProfile.Current.FuelBurnRate / 60d);
                }
                else
                {
                    // For any other focus, the ratio is captured from the current values instead.
                    this.Settings.CaptureMinFuelRatio();
                }


                String name = this.Settings.AircraftName;
                // A null or empty aircraft name shows the placeholder text instead of a blank box.
                if (String.IsNullOrEmpty(name))
                {
                    name = "<Please Select>";
                }
                _txtAircraft.Text = name;
                _txtFuelStart.Text = this.Settings.StartingFuel.ToString();
                _txtFuelMax.Text = this.Settings.FuelRefillCapacity.ToString();
                // Minutes are rounded to a whole number for display, so 44.6 shows as 45.
                int minutes = (int)Math.Round(this.Settings.FuelMinimumMinutes);
                _txtFuelMinTime.Text = minutes.ToString();
                _txtMaxAlt.Text = this.Settings.CeilingAltitude.Feet.ToString();
                _txtMinAGL.Text = this.Settings.MinAGL.Feet.ToString();
                // Stored in cents per hour, so 2550 shows as "$25.50(/hr)".
                var maintCost = 0.01 * this.Settings.MaintCostCentsHr;
                this._txtMaintCost.Text = "$" + maintCost.ToString("0.00") + "(/hr)";

                _cbAdsbEquipped.Checked = this.Settings.AdsbEquipped;
                this._cbChooseFuelStops.Checked = this.Settings.FindFuelStops;
                this._cbShowVisuals.Checked = this.Settings.ShowVisuals;
                this._cbAvoidWater.Checked = this.Settings.AvoidWater;
                // The water avoidance combo is shown only while avoid water is checked. Its index
                // is the enum value cast to int, so the combo items must follow the enum order.
                this._cmboWaterAvoidance.Visible = this.Settings.AvoidWater;
                this._cmboWaterAvoidance.SelectedIndex = (int)this.Settings.WaterAvoidanceSetting;

                // The three fuel boxes are editable only while fuel stop search is on.
                bool enableFuelFields = this.Settings.FindFuelStops;
                this._txtFuelMax.Enabled = enableFuelFields;
                this._txtFuelMinTime.Enabled = enableFuelFields;
                this._txtFuelStart.Enabled = enableFuelFields;
            }
        }
        /// <summary>
        /// Each limit is stored as feet plus 1000 in a ushort, and a stored 0 means Null. For
        /// example, 2500 ft is kept as 3500 and 0 ft as 1000. Only feet from -999 to 64535
        /// round-trip, because -1000 would be stored as 0 and read back as Null.
        /// </summary>
        public struct AltitudeSpec
        {
            /// <summary>
            /// Raw stored values, feet plus 1000, or 0 for Null. Merge and IsEqualTo compare these
            /// fields directly.
            /// </summary>
            public ushort _minPlus1000;
            public ushort _maxPlus1000;
            public Altitude Low { get { return this._minPlus1000 == 0 ? Altitude.Null : Altitude.FromFeet(this._minPlus1000 - 1000); } 
                set { this._minPlus1000 = value.IsNull ? (ushort)0 : (ushort)(value.Feet + 1000); } }
            public Altitude High { get { return this._maxPlus1000 == 0 ? Altitude.Null : Altitude.FromFeet(this._maxPlus1000 - 1000); }
                set { this._maxPlus1000 = value.IsNull ? (ushort)0 : (ushort)(value.Feet + 1000); } }
            public AltitudeSpec(Altitude min, Altitude max) { _minPlus1000 = min.IsNull ? (ushort)0 : (ushort)(min.Feet + 1000); _maxPlus1000 = max.IsNull ? (ushort)0 : (ushort)(max.Feet + 1000); }

            /// <summary>
            /// Reports "&lt;NULL&gt;" only when both ends are unset. If one end is set, the other
            /// prints as Null's own text.
            /// </summary>
            public override string ToString()
            {
                if (this._minPlus1000 == 0 && this._maxPlus1000 == 0)
                    return "AltRange[<NULL>]";
                return "AltRange[" + this.Low.ToString() + " => " + this.High.ToString() + "]";
            }
            /// <summary>
            /// Widens this range to cover other. A Null end on this side takes other's value.
            /// Merging [1000, 3000] with [500, 2000] gives [500, 3000]. A Null Low in other is
            /// stored as 0, which is smaller than any set value, so it turns this Low into Null. A
            /// Null High in other never replaces a set High.
            /// </summary>
            public void Merge(AltitudeSpec other)
            {
                if (this.Low.IsNull) this._minPlus1000 = other._minPlus1000;
                else if (other._minPlus1000 < this._minPlus1000) this._minPlus1000 = other._minPlus1000;
                if (this.High.IsNull) this._maxPlus1000 = other._maxPlus1000;
                else if (other._maxPlus1000 > this._maxPlus1000) this._maxPlus1000 = other._maxPlus1000;
            }
            /// <summary>
            /// Compares the stored values, so Null equals only Null and 0 ft differs from Null.
            /// </summary>
            public bool IsEqualTo(AltitudeSpec other)
            {
                return this._minPlus1000 == other._minPlus1000 && this._maxPlus1000 == other._maxPlus1000;
            }
        }
        public partial class Shape
        {
            /// <summary>
            /// Clears the shared point link on every vertex; the points themselves are kept.
            /// </summary>
            public void ClearIntersections()
            {
                for (int i = 0; i < this.PointCount; i++)
                    this.Points[i].ClearSharedPoint();
            }
            /// <summary>
            /// Widens only the altitude ranges; the outline points are not combined.
            /// </summary>
            public void Merge(Shape s)
            {
                this.MSL.Merge(s.MSL);
                this.AGL.Merge(s.AGL);
            }
            /// <summary>
            /// Name and original bounds must match. With identical altitude ranges, point counts
            /// may differ by less than 3 or by less than PointCount / 64. With 640 points the limit
            /// is 10, so a count of 632 still matches and 630 does not. Otherwise both shapes need
            /// the same highs and lows that are Null or 0, and then point counts are not checked at
            /// all.
            /// </summary>
            public bool IsEquivalentTo(Shape other)
            {
                if(other == null) return false;
                if (this.OriginalBounds != other.OriginalBounds || this.Name != other.Name)
                    return false;
                if (this.MSL.IsEqualTo(other.MSL) && this.AGL.IsEqualTo(other.AGL))
                {
                    if (this.PointCount != other.PointCount)
                    {
                        int countDiff = Math.Abs(this.PointCount - other.PointCount);
                        if (countDiff >= 3 && countDiff >= this.PointCount >> 6)
                            return false;
                    }
                    return true;
                }
                return this.MSL.High == other.MSL.High && this.AGL.High == other.AGL.High
                    && (this.MSL.Low.IsNull || this.MSL.Low.Feet == 0)
                    && (other.MSL.Low.IsNull || other.MSL.Low.Feet == 0)
                    && (this.AGL.Low.IsNull || this.AGL.Low.Feet == 0)
                    && (other.AGL.Low.IsNull || other.AGL.Low.Feet == 0);
            }

            /// <summary>
            /// DflMaxDist is the distance limit that GetDFL passes to each line calculator.
            /// </summary>
            public readonly Coordinate WeldAmount = Coordinate.FromBaseUnits(2184, 1747);
            public readonly Coordinate1 DflMaxDist = Coordinate1.FromMinutes(1);
            public const int WeldFt = 400;
            public const int SkipPointFt = 400;
            public const int SkipPointBU = 2157;
            public static readonly Coordinate SkipPointCoord = Coordinate.FromBaseUnits(SkipPointBU, SkipPointBU);
            public const int WeldBU = 2184;
            public const int MinLineFt = 800;
            public const int DflMaxMinutes = 1;
            public const int DflMaxFeet = 6000;
            public const int DflWeldNormUnit = 68;
            public const int IsNearBU = 873;
            public const int WeldBU2 = 4769856;

            /// <summary>
            /// Compared in IsEquivalentTo. It starts as GeoRectangle.Null for every shape.
            /// </summary>
            private GeoRectangle OriginalBounds = GeoRectangle.Null;
            public string Name;
            public GeoRectangle Bounds;
            /// <summary>
            /// Each shape takes the next value of the static ID counter. The altitude index is cut
            /// to a byte. A high limit fills either the AGL or the MSL range. A negative low limit
            /// is clamped to 0, and a surface low becomes MSL 0. IsEquivalentTo treats both Null
            /// and 0 lows as a floor.
            /// </summary>
            public Shape(string name, GeoShape.Part source, GeoShape srcShape, int altIndex)
            {
                this.ID = NextShapeID++;
                this.Name = name;
                this.AltitudeIndex = (byte)altIndex;
                if (source != null)
                    this._ApplySourceShape(source);

                var airspace = srcShape as GeoShape.IAirspace;
                if (airspace != null)
                {
                    if (airspace.HighAltitudeType == Airspace.AltitudeType.SpecifiedInFeetAGL)
                        this.AGL.High = airspace.HighAltitude;
                    else if (airspace.HighAltitudeType == Airspace.AltitudeType.SpecifiedInFeetMSL)
                        this.MSL.High = airspace.HighAltitude;
                    if (airspace.LowAltitudeType == Airspace.AltitudeType.SpecifiedInFeetAGL)
                    {
                        var alt = airspace.LowAltitude;
                        if (alt.Feet < 0) alt.Feet = 0;
                        this.AGL.Low = alt;
                    }
                    else if (airspace.LowAltitudeType == Airspace.AltitudeType.SpecifiedInFeetMSL)
                    {
                        var alt = airspace.LowAltitude;
                        if (alt.Feet < 0) alt.Feet = 0;
                        this.MSL.Low = alt;
                    }
                    else if (airspace.LowAltitudeType == Airspace.AltitudeType.Surface)
                        this.MSL.Low = Altitude.Zero;
                }
            }
            /// <summary>
            /// Rebuilds the vertex list only when the source differs in count or in any coordinate;
            /// otherwise nothing, including Calculate, runs. A rebuild reads part.Points[0], so it
            /// needs at least one source point.
            /// </summary>
            public void _ApplySourceShape(GeoShape.Part part)
            {
                Coordinate prevCoord = Coordinate.Null;
                if (this._Points == null)
                    this._Points = new List<Vertex>(part.Points.Length);
                Vertex vertex;
                bool changed = this._Points.Count != part.Points.Length;
                if (!changed)
                {
                    for (int i = this._Points.Count - 1; i >= 0; i--)
                    {
                        if (part.Points[i] != this._Points[i].Location)
                        {
                            changed = true;
                            break;
                        }
                    }
                }
                // Each coordinate is added only once the next one is seen, and the last one is
                // added only if it differs from the first. So A,B,C,A yields vertices A,B,C, and
                // A,B,C also yields A,B,C. Invalid coordinates are never added.
                if (changed)
                {
                    this._Points.Clear();
                    foreach (var coord in part.Points)
                    {
                        if (prevCoord.IsValid)
                        {
                            vertex = new Vertex(this, this._Points.Count, prevCoord);
                            this._Points.Add(vertex);
                        }
                        prevCoord = coord;
                    }
                    if (prevCoord != part.Points[0])
                    {
                        vertex = new Vertex(this, this._Points.Count, prevCoord);
                        this._Points.Add(vertex);
                    }
                    // Calculate numbers the new vertices, computes their data and builds the group
                    // bounds.
                    this.Calculate();
                }
            }
            public bool DebugEnabled;
            public bool IsTerrainOnly;
            public bool IsHydroOnly;
            public bool HasHydro;
            public bool HasTerrain;
            public bool IgnoreForEndpointEncapsulation;
            public byte AltitudeIndex;
            public AltitudeSpec AGL;
            public AltitudeSpec MSL;
            /// <summary>
            /// Original shapes that this shape was merged from. AddSourceShape keeps the list flat,
            /// and a null or empty list means the shape is its own source.
            /// </summary>
            public List<Shape> AA_SourceObstructions;
            public bool HasIgnoredShape;
            /// <summary>
            /// Terrain-only shapes can never be ignored.
            /// </summary>
            public bool CanBeIgnored => !this.IsTerrainOnly;
            /// <summary>
            /// Closed outline cache built once by PrepareForRendering. Clone resets it; the point
            /// editing methods do not.
            /// </summary>
            public Coordinate[] Outline;
            public int InsertCount;
            internal List<Vertex> _Points;
            /// <summary>
            /// Set by Calculate. After that, InsertPoint recalculates neighbours and rebuilds the
            /// group bounds.
            /// </summary>
            public bool EnableCalculations;
            public const bool IsValidationEnabled = false;

            public IReadOnlyList<Vertex> Points { get { return this._Points; } }
            public int PointCount { get { return this.Points.Count; } }
            /// <summary>
            /// A positive AGL low is added to ground elevation and raised to the MSL low if that is
            /// higher. With ground 1200 and AGL low 500, the result is 1700, or 2000 if the MSL low
            /// is 2000. Failing that, the MSL low is used, and ground elevation is the last
            /// fallback.
            /// </summary>
            public Altitude GetMinMSL(Altitude grndElev)
            {
                if (this.AGL.Low.IsValid && this.AGL.Low.Feet > 0)
                {
                    var alt = grndElev + this.AGL.Low;
                    if (this.MSL.Low.IsValid && alt < this.MSL.Low)
                        return this.MSL.Low;
                    return alt;
                }
                if (this.MSL.Low.IsValid) return this.MSL.Low;
                return grndElev;
            }
            /// <summary>
            /// A set MSL high wins over the AGL high. Returns Null when neither gives a positive
            /// limit.
            /// </summary>
            public Altitude GetMaxMSL(Altitude grndElev)
            {
                if (this.MSL.High.IsValid) return this.MSL.High;
                if (this.AGL.High.IsValid && this.AGL.High.Feet > 0) return grndElev + this.AGL.High;
                return Altitude.Null;
            }

            /// <summary>
            /// Walks the source tree depth first and yields only leaves. A shape with no sources
            /// yields itself.
            /// </summary>
            public IEnumerable<Shape> GetSourceObstructions()
            {
                if (this.AA_SourceObstructions == null || this.AA_SourceObstructions.Count == 0)
                {
                    yield return this;
                    yield break;
                }
                foreach (var src in this.AA_SourceObstructions)
                    foreach (var src2 in src.GetSourceObstructions())
                        yield return src2;
            }
            /// <summary>
            /// Flattens nesting: a shape that has its own source list contributes those sources
            /// instead of itself, and one with an empty list contributes nothing. Duplicates are
            /// skipped through Contains.
            /// </summary>
            public void AddSourceShape(Shape shape)
            {
                if (this.AA_SourceObstructions == null)
                    this.AA_SourceObstructions = new List<Shape>();
                if (shape.AA_SourceObstructions != null)
                    foreach (var src in shape.AA_SourceObstructions)
                        this.AddSourceShape(src);
                else if (!this.AA_SourceObstructions.Contains(shape))
                    this.AA_SourceObstructions.Add(shape);
            }
            /// <summary>
            /// Without group bounds every vertex is yielded in order. Otherwise the query is
            /// shifted once here, so the recursive test can use Intersects_NoShift, and the walk
            /// starts at the top level.
            /// </summary>
            public IEnumerable<Vertex> GetPoints(GeoRectangle bounds)
            {
                if (this.GroupBounds == null)
                {
                    var ptCount = this.PointCount;

                    for (int i = 0; i < ptCount; i++)
                        yield return this._Points[i];
                    yield break;
                }
                bounds.ShiftAreaToPositive();
                foreach (var info in _GetPoints(bounds, this.BoundsLevels - 1, 0))
                    yield return info;
                yield break;
            }
            /// <summary>
            /// Each level holds one rectangle per group of 16 children, and child index = box index
            /// &lt;&lt; 4, so box 3 at level 0 covers points 48 to 63. Up to 16 siblings from
            /// startIndex are tested. The walk stops at the end of the level array, and the leaf
            /// loop stops at the point count, so a short last group is safe.
            /// </summary>
            IEnumerable<Vertex> _GetPoints(GeoRectangle bounds, int boundsLevel, int startIndex)
            {
                var boundsAry = this.GroupBounds[boundsLevel];
                var boundsIndex = startIndex - 1;
                for (int iBounds = 0; iBounds < GroupSize; iBounds++)
                {
                    if (++boundsIndex >= boundsAry.Length) yield break;
                    GeoRectangle gr = boundsAry[boundsIndex];
                    int childIndex = boundsIndex << GroupSizeShifts;
                    if (bounds.Intersects_NoShift(gr))
                    {
                        if (boundsLevel == 0)
                        {
                            for (int iPt = 0; iPt < GroupSize; iPt++)
                            {
                                var pt = this._Points[childIndex++];
                                yield return pt;
                                if (childIndex >= this._Points.Count) break;
                            }
                        }
                        else
                        {
                            foreach (var info in _GetPoints(bounds, boundsLevel - 1, childIndex))
                                yield return info;

                        }
                    }
                }
                yield break;
            }
            /// <summary>
            /// Yields edges as (PrevIndex, Index) pairs that wrap around. Three points give (2,0),
            /// (0,1), (1,2).
            /// </summary>
            public IEnumerable<IndexPair> GetIndices(GeoRectangle bounds)
            {
                if (this.GroupBounds == null)
                {
                    var ptCount = this.PointCount;
                    var info = new IndexPair();
                    info.PrevIndex = this.PointCount - 1;
                    info.Index = 0;
                    while (info.Index < ptCount)
                    {
                        yield return info;
                        info.PrevIndex = info.Index;
                        ++info.Index;
                    }
                    yield break;
                }
                bounds.ShiftAreaToPositive();
                foreach (var info in _GetIndices(bounds, this.BoundsLevels - 1, 0))
                    yield return info;
                yield break;
            }
            /// <summary>
            /// Same tree walk as _GetPoints. The first pair of each leaf group takes a wrapped
            /// PrevIndex, so a group starting at 16 begins with (15,16) and the group at 0 begins
            /// with (last,0).
            /// </summary>
            IEnumerable<IndexPair> _GetIndices(GeoRectangle bounds, int boundsLevel, int startIndex)
            {
                var boundsAry = this.GroupBounds[boundsLevel];
                var boundsIndex = startIndex - 1;
                for (int iBounds = 0; iBounds < GroupSize; iBounds++)
                {
                    if (++boundsIndex >= boundsAry.Length) yield break;
                    GeoRectangle gr = boundsAry[boundsIndex];
                    int childIndex = boundsIndex << GroupSizeShifts;
                    if (bounds.Intersects_NoShift(gr))
                    {
                        if (boundsLevel == 0)
                        {
                            var ptCount = this.PointCount;
                            var info = new IndexPair();
                            info.PrevIndex = this.PrevIndex(childIndex);
                            for(int iPt=0; iPt < GroupSize; iPt++)
                            {
                                info.Index = childIndex++;
                                yield return info;
                                if (childIndex >= ptCount) break;
                                info.PrevIndex = info.Index;
                            }
                        }
                        else
                        {
                            foreach (var info in _GetIndices(bounds, boundsLevel - 1, childIndex))
                                yield return info;

                        }
                    }
                }
                yield break;
            }
            /// <summary>
            /// Copies the locations once and repeats the first at the end to close the ring, so n
            /// points give n + 1 entries. Later point changes are not reflected while Outline stays
            /// non-null.
            /// </summary>
            public void PrepareForRendering()
            {
                if (this.Outline == null)
                {
                    this.Outline = new Coordinate[this._Points.Count + 1];
                    int i = 0;
                    foreach (var pt in this._Points)
                        this.Outline[i++] = pt.Location;
                    this.Outline[i] = this.Outline[0];
                }
            }
            /// <summary>
            /// Returns null instead of throwing when the index is out of range.
            /// </summary>
            public Vertex GetPoint(int index)
            {
                if (index < 0 || index >= this._Points.Count) return null;
                return this._Points[index];
            }
            public void ResetStitching()
            {
                foreach (var pt in this._Points)
                    pt.ResetFields();
            }
            /// <summary>
            /// MemberwiseClone copies every field, including ID and the AA_SourceObstructions list
            /// reference, so both shapes share that list. The points are cloned with the clone as
            /// their owner. Outline and GroupBounds are cleared, so the clone reads its points
            /// linearly until group bounds are rebuilt.
            /// </summary>
            public Shape Clone()
            {
                var clone = MemberwiseClone() as Shape;
                clone.Outline = null;
                clone.ClonePoints(this.Points);
                clone.GroupBounds = null;
                return clone;
            }
            public void ClonePoints(IReadOnlyList<Vertex> points)
            {
                this._Points = new List<Vertex>(points.Count);
                foreach (var pt in points)
                {
                    var point = pt.Clone(this);
                    this._Points.Add(point);
                }
            }
            /// <summary>
            /// Walks from the last point down to the first. Each vertex gets its index and is
            /// calculated against its successor, and prev starts at point 0 so the last point
            /// wraps. The last point is calculated again after the loop, once every Index,
            /// including point 0, has been set.
            /// </summary>
            public void Calculate()
            {
                if(this._Points != null && this._Points.Count > 0)
            	{
                    this.EnableCalculations = true;
                    this._SetGroupBounds();
                    var prev = this._Points[0];
                    for(int i = this.PointCount-1; i >= 0; --i)
                    {
                        var pt = this._Points[i];
                        pt.Index = i;
                        pt.Calculate(prev);
                        prev = pt;
                    }
                    this._Points[this.PointCount - 1].Calculate(this._Points[0]);
                }
            }
            /// <summary>
            /// Updates both the Coordinate and the Vec2 copy of the location and then notifies the
            /// vertex. GroupBounds is left as is here.
            /// </summary>
            public void SetCoord(int index, Coordinate c)
            {
                var point = this._Points[index];
                point.Location = c;
                point.LocationD = Vec2.FromCoord(c);
                point.OnModified();
                this._Validate(index);
            	if(this.DebugEnabled) Stitching._DebugDraw(point.Location);
            }
            public Vertex AddCoord(Coordinate c)
            {
                var index = this.PointCount;
                return this.InsertCoord(index, c);
            }
            /// <summary>
            /// The new vertex is created with this shape as owner, so InsertPoint's owner check
            /// passes.
            /// </summary>
            public Vertex InsertCoord(int index, Coordinate c)
            {
                var sspi = new Vertex(this, index, c);
                return this.InsertPoint(index, sspi);
            }
            /// <summary>
            /// Later points are renumbered from the end backward: inserting at 2 into 5 points
            /// moves indices 2 to 4 to 3 to 5. Each insert gets a rising InsertSequence. Neighbour
            /// data and group bounds are recalculated only once Calculate has enabled calculations.
            /// </summary>
            public Vertex InsertPoint(int index, Vertex p)
            {
                if (p.Owner != this)
                    throw new System.Exception("Wrong owner");
                for (int i = this.PointCount - 1; i >= index; i--)
                {
                    var point = this._Points[i];
                    point.Index = i + 1;
                }
                p.Index = index;
                p.InsertSequence = ++this.InsertCount;
                this._Points.Insert(index, p);
                if (this.EnableCalculations)
                {
                    p.Calculate();
                    if (this.PointCount > 1)
                        p.Prev.Calculate(p);
                    this._Validate(index);
                    this._SetGroupBounds();
                }
                if (this.DebugEnabled) Stitching._DebugDraw(p.Location);
                return p;
            }
            public void Validate()
            {
            }
            void _Validate(int index)
            {
            }
            /// <summary>
            /// The removed point's Index is set before Prev is read, so the predecessor is found
            /// from the current position; removing index 0 gives the last point as prev. Group
            /// bounds are cleared before the list changes, the later points are renumbered, the
            /// predecessor is notified if any point remains, and the bounds are rebuilt.
            /// </summary>
            public void RemovePoint(int index)
            {
                var point = this._Points[index];
                point.Index = index;
                var prev = point.Prev;

                if (this.DebugEnabled) Stitching._DebugDraw(point.Location);
                this.GroupBounds = null;
                this._Points.RemoveAt(index);
                for (int i = this.PointCount - 1; i >= index; --i)
                {
                    var pt = this._Points[i];
                    pt.Index = i;
                }

                if (this.PointCount > 0)
                    prev.OnModified();
                this._SetGroupBounds();
                if (this.DebugEnabled) Stitching._DebugDraw(point.Location);
            }

            public IEnumerable<Coordinate> GetCoordinates()
            {
                foreach (var pt in this.Points)
                    yield return pt.Location;
                yield break;
            }

            /// <summary>
            /// Wraps the last index to 0. Needs at least one point, because the modulo divides by
            /// PointCount.
            /// </summary>
            public int NextIndex(int index)
            {
                return (index + 1) % this.PointCount;
            }
            public int PrevIndex(int index)
            {
                if (index == 0) return this.PointCount - 1;
                return index - 1;
            }

            /// <summary>
            /// Builds the calculator for the edge from index to the next point, wrapping at the
            /// end.
            /// </summary>
            public LineDistanceCalc GetLDC(int index)
            {
                var pt = this.Points[index];
                var next = this.Points[this.NextIndex(index)];
                return pt.GetLDC(next);
            }

            /// <summary>
            /// Builds the calculator for the edge from index to its wrapped successor, limited to
            /// DflMaxDist. The close threshold is 68/1024 of the scaled limit, so 10240 scaled
            /// units give 680.
            /// </summary>
            public MathUtil.DistanceFromLineCalculator GetDFL(int index)
            {
                var pt = this.Points[index];
                var next = this.NextIndex(index);
                var nextpt = this.Points[next];

                var dfl = new MathUtil.DistanceFromLineCalculator(pt.Location, nextpt.Location, this.DflMaxDist, true);
                long checkLevel = 68L * dfl.ScaledMaxUnitsFromLine >> 10;
                dfl.SetCloseThreshold(checkLevel);
                return dfl;
            }
            /// <summary>
            /// Fills extension lengths for 1 to 19 degrees as 26964 divided by the sine, capped at
            /// 64715 base units. Entry 0 is never written and stays at the default.
            /// </summary>
            static Shape()
            {
                _SB = new StringBuilder();
                NextShapeID = 1;
                s_fclCalls = 0;
                s_ExtensionDistances = new Coordinate1[20];
                for (int i = 1; i < 20; i++)
                {
                    var angleMax = Coordinate1.FromDegrees(i, true);
                    var sin = angleMax.SinOf();
                    var extendLength = Coordinate1.FromBaseUnits((int)(26964.0 / sin));
                    if (extendLength.BaseUnits > 64715)
                        extendLength.BaseUnits = 64715;
                    s_ExtensionDistances[i] = extendLength;
                }
            }
            public int ID;
            public static int NextShapeID;
            static Coordinate1[] s_ExtensionDistances;
            static int s_fclCalls;
            static Shape s_shape;
            /// <summary>
            /// One array per tree level; level 0 has one rectangle per 16 points, and the top level
            /// is BoundsLevels - 1.
            /// </summary>
            public GeoRectangle[][] GroupBounds;
            /// <summary>
            /// 1 &lt;&lt; GroupSizeShifts must equal GroupSize, because the tree walk converts box
            /// indices with the shift and counts children with GroupSize.
            /// </summary>
            public const int GroupSizeShifts = 4;
            public const int GroupSize = 16;
            public const int GroupSize_Minus1 = 15;
            /// <summary>
            /// Appends "lo' =&gt; hi' (type)" to the shared builder, writing "?" for a Null end and
            /// " : " between entries. Nothing is written when both ends are invalid.
            /// </summary>
            private void _AppendAlt(Altitude altLo, Altitude altHi, string altType)
            {
                if (!altLo.IsValid && !altHi.IsValid) return;
                if (_SB.Length > 0) _SB.Append(" : ");
                if (altLo.IsNull) _SB.Append("?");
                else _SB.Append(altLo.Feet);
                _SB.Append("' => ");
                if (altHi.IsNull) _SB.Append("?");
                else _SB.Append(altHi.Feet);
                _SB.Append("' (");
                _SB.Append(altType);
                _SB.Append(")");
            }
            static StringBuilder _SB;
            /// <summary>
            /// With any valid altitude, the result looks like Shape&lt;name&gt;[12, 0' =&gt; 3000'
            /// (MSL), size]; otherwise only the name and point count are shown. The static builder
            /// is shared by every Shape and is reset here. "**" marks shapes with an ignored
            /// source.
            /// </summary>
            public override string ToString()
            {
                Altitude alt;
                string ret;
                if ((alt = this.AGL.High).IsValid || (alt = this.AGL.Low).IsValid || (alt = this.MSL.High).IsValid || (alt = this.MSL.Low).IsValid)
                {
                    _SB.Length = 0;
                    var altLabel = "?";
                    this._AppendAlt(this.AGL.Low, this.AGL.High, "AGL");
                    this._AppendAlt(this.MSL.Low, this.MSL.High, "MSL");
                    altLabel = _SB.Length == 0 ? "???" : _SB.ToString();

                    ret = "Shape<" + this.Name + ">[" + this.PointCount + ", " + altLabel + ", " + this.Bounds.GetSize().ToString() + "]";
                }
                else ret = "Shape<" + this.Name + ">[" + this.PointCount + "]";
                if (this.HasIgnoredShape)
                    ret = "**" + ret;
                return ret;
            }

            /// <summary>
            /// Adds the offset, wraps the result and reports whether wrapping changed it. With 10
            /// points, index 8 plus 3 becomes 1 and returns true.
            /// </summary>
            protected bool _ModIndex(ref int index, int offset)
            {
                int newIndex = index + offset;
                index = this._SetIndex(newIndex);
                return index != newIndex;
            }
            /// <summary>
            /// Wrapping uses the point count of the static s_shape, not of this shape.
            /// </summary>
            protected int _SetIndex(int newIndex)
            {
                var pc = s_shape.PointCount;
                while (newIndex < 0) newIndex += pc;
                while (newIndex >= pc) newIndex -= pc;
                return newIndex;
            }
            public void ClearCollisions()
            {
                foreach (var pt in this._Points)
                    pt.RemoveAllCollisionNodes();
            }
            /// <summary>
            /// A turn sum of exactly zero also counts as reversed.
            /// </summary>
            public bool IsReversed()
            {
                var sum = this._FindTurnAngleSumBU();
                return sum <= 0;
            }
            /// <summary>
            /// Sums the course change from each vertex's predecessor, starting from the last point
            /// so the closing turn is included. Each change is normalized before it is added.
            /// Courses come from Calculate, so they must be current.
            /// </summary>
            int _FindTurnAngleSumBU()
            {
                //Examination of "Airspace.1.GEO" (class B) & "Airspace.TestReverse.GEO" (class C)
                //	 shows positive angles to be clockwise and negative to be counter-clockwise.
                Coordinate1 sum = Coordinate1.Zero;
                var prev = this.Points[this.PointCount - 1];
                foreach (var pt in this.Points)
                {
                    var delta = Coordinate1.FromBaseUnits(pt.Course.BaseUnits - prev.Course.BaseUnits);
                    delta.Normalize();
                    sum.BaseUnits += delta.BaseUnits;
                    prev = pt;
                }
                return sum.BaseUnits;
            }
            /// <summary>
            /// After reversing, Calculate renumbers the vertices and recomputes their courses, so
            /// later sums see the new direction.
            /// </summary>
            public bool EnsureClockwise()
            {
                if (this.IsReversed())
                {
                    this._Points.Reverse();
                    this.Calculate();
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Swaps reverse loops until none remain, and then cuts forward loops only if at least
            /// one swap happened.
            /// </summary>
            public bool RemoveReverseLoops()
            {
                bool ret = false;
                while (this._RemoveReverseLoops())
                    ret = true;
                if (ret)
                    this.RemoveLoops();
                return ret;
            }
            /// <summary>
            /// Walks each wrapped triple prev, pt, next, starting with the last two points. When
            /// the two turns at pt sum below the negative limit, the edge leaving prev is tested
            /// against the segment from next to next.Next. If both intersection fractions lie
            /// between 0 and 1024 units, pt and next trade list slots and indices, the shape is
            /// recalculated, and the search restarts.
            /// </summary>
            private bool _RemoveReverseLoops()
            {
                if (this.PointCount < 4) return false;
                var prev = this.Points[this.PointCount - 2];
                var pt = this.Points[this.PointCount - 1];

                for (int i = 0; i < this.PointCount; i++)
                {
                    var next = this.Points[i];
                    var prevSpan = Coordinate1.FromBaseUnits(pt.Course.BaseUnits - prev.Course.BaseUnits);
                    var nextSpan = Coordinate1.FromBaseUnits(next.Course.BaseUnits - pt.Course.BaseUnits);
                    prevSpan.Normalize();
                    nextSpan.Normalize();
                    if (prevSpan.BaseUnits + nextSpan.BaseUnits < -353894400)
                    {
                        var dfl = this.GetDFL(prev.Index);
                        var nextSeg = next.Next;

                        IntegerFloats.Scalar10 pctOnSeg2;
                        bool unused = false;
                        dfl.IsLineIntersection(next.Location, ref unused);
                        if(dfl.IsLineIntersection(nextSeg.Location, ref unused))
                        {
                            IntegerFloats.Scalar10 pctOnSeg  = dfl.FindIntersectionWithLineSegment(next.Location, nextSeg.Location, out pctOnSeg2);
                            if(pctOnSeg._Units >= 0 && pctOnSeg._Units <= 1024
                                && pctOnSeg2._Units >= 0 && pctOnSeg2._Units <= 1024)
                            {
                                var turnAngleSumPrev = this._FindTurnAngleSumBU();
                                    
                                var index = next.Index;
                                next.Index = pt.Index;
                                this._Points[next.Index] = next;
                                pt.Index = index;
                                this._Points[pt.Index] = pt;
                                
                                this.Calculate();

                                return true;
                            }
                        }
                    }
                    prev = pt;
                    pt = next;
                }
                return false;
            }
            /// <summary>
            /// Repeats single loop cuts, calling MakeConvex after each cut, and reports whether any
            /// cut was made.
            /// </summary>
            public bool RemoveLoops()
            {
                bool ret = false;
                while (this._RemoveLoops())
                {
                    ret = true;
                    this.MakeConvex();
                }
                return ret;
            }
            /// <summary>
            /// Runs only when the turn sum exceeds the limit. It looks for a sharp positive turn at
            /// pt whose incoming edge crosses the segment from next to next.Next. The out fraction
            /// places the cut point along that segment. A shared next is kept and pt is removed;
            /// otherwise next is removed. The kept vertex then moves to the crossing.
            /// </summary>
            private bool _RemoveLoops()
            {
                if (this.PointCount < 4) return false;

                int sum = this._FindTurnAngleSumBU();

                if (sum > 1061683200)
                {
                    var prev = this.Points[this.PointCount - 2];
                    var pt = this.Points[this.PointCount - 1];

                    for (int i = 0; i < this.PointCount; i++)
                    {
                        var next = this.Points[i];
                        var prevSpan = Coordinate1.FromBaseUnits(pt.Course.BaseUnits - prev.Course.BaseUnits);
                        var nextSpan = Coordinate1.FromBaseUnits(next.Course.BaseUnits - pt.Course.BaseUnits);
                        prevSpan.Normalize();
                        nextSpan.Normalize();
                        if (prevSpan.BaseUnits + nextSpan.BaseUnits > 353894400)
                        {
                            var dfl = this.GetDFL(prev.Index);
                            var nextSeg = next.Next;

                            bool unused = false;
                            dfl.IsLineIntersection(next.Location, ref unused);
                            if (dfl.IsLineIntersection(nextSeg.Location, ref unused))
                            {
                                IntegerFloats.Scalar10 pctOnSeg;
                                IntegerFloats.Scalar10 pctOnSeg2 = dfl.FindIntersectionWithLineSegment(next.Location, nextSeg.Location, out pctOnSeg);
                                if (pctOnSeg2._Units >= 0 && pctOnSeg2._Units <= 1024
                                    && pctOnSeg._Units >= 0 && pctOnSeg._Units <= 1024)
                                {
                                    var loc = Coordinate.Lerp(next.Location, nextSeg.Location, pctOnSeg.Value);
                                    var startIndex = next.IsShared ? next.Index : pt.Index;
                                    var removeIndex = next.IsShared ? pt.Index : next.Index;
                                    this.RemovePoint(removeIndex);
                                    // Removing a lower index shifts the kept vertex down by one.
                                    // With pt at 9 and next at 0 not shared, point 0 is removed
                                    // and the kept point moves from 9 to 8.
                                    if (removeIndex < startIndex)
                                        startIndex--;
                                    this.SetCoord(startIndex,
                                        loc);
                                    return true;
                                }
                            }
                        }
                        prev = pt;
                        pt = next;
                    }
                }
                return false;
            }
            public bool MakeConvex()
            {
                return this.MakeConvex(1);
            }
            public bool MakeConvex(int tryNum)
            {
                return true;
            }
            /// <summary>
            /// Calls _Simplify again for as long as it reports a change.
            /// </summary>
            public void Simplify()
            {
                do { }
                while (this._Simplify());
            }
            bool _Simplify()
            {
                return false;
            }
        }
    }
}
