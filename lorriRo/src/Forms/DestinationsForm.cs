/*
 * Shows a form listing cached destinations within 100 nm of a search location, nearest first,
 * limited to the category groups the user has made visible. A search pass over
 * Destination.CachedDestinations fills the row list, the in-range group set and per-group counts.
 * Those feed a "Types" icon bar and a popup checklist menu whose choices rebuild the list. Picking
 * a row sets a two-point temporary route from the aircraft, opens the detail form and pans or
 * zooms the map. Only one form is live at a time, held in the static ActiveInstance, which a
 * static map final-draw hook reads to draw highlight circles.
 */
using lorriRo.Controls;
using lorriRo.Data;
using lorriRo.Forms;
using lorriRo.MapLayers;
using lorriRo.SKExtensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using static lorriRo.Data.Destination;
using static lorriRo.Data.Destination.Group;

namespace lorriRo.Forms;

internal class DestinationsForm: iForm
{
	/// <summary>
	/// Set true in _OnShown and false in _OnClosing; OnServerSyncEvent returns early while false,
	/// so a sync that arrives after closing does not reopen the form.
	/// </summary>
	private bool _isEnabled;

    /// <summary>
    /// At most one form is registered here: OpenOrCreateForm closes the previous one before
    /// assigning. The static FinalDraw handler and _HighlightSelection read it on every map frame.
    /// </summary>
    public static DestinationsForm ActiveInstance { get; private set; }

    private const bool ForceNearestDestinationToShow = false;
    private const bool ShowGroupIcons = true;

    /// <summary>
    /// Also used by RefreshForm to rebuild the whole form from scratch at the same search location.
    /// The new form gets no owner.
    /// </summary>
    public static void OpenOrCreateForm(Coordinate searchLocation)
    {
        ActiveInstance?.Close();
        UI.Instance.HideContextOptions();
        ActiveInstance = new DestinationsForm(null, searchLocation);
        ActiveInstance.Show();
    }

    public static readonly iColor GroupTextColor = new iColor(iColors.Blue_Dark, iColors.Blue_Dark);
    static readonly iBrush GroupNameBackground = null;
    static UIStyle GroupNameStyle = new UIStyle(iFonts.Tahoma10, GroupTextColor, GroupNameBackground);

    static readonly iColor AirportCodeBackground = new iColor(Color.White, iColors.Gray_Light);
    static UIStyle AirportCodeStyle = new UIStyle(iFonts.Tahoma10, iColors.UI.InfoForms.LabelText, iBrush.Create(AirportCodeBackground));

    static readonly iColor DistanceBackground = new iColor(Color.White, iColors.Gray_Light);
    static UIStyle DistanceStyle = new UIStyle(iFonts.Tahoma10, iColors.UI.InfoForms.LabelText, iBrush.Create(DistanceBackground));

    static UIStyle NameStyle = new UIStyle(iFonts.Tahoma10Bold, iColors.Black, ResultRow.BackBrush);

    /// <summary>
    /// Range limit in nautical miles; the squared form (100 * 100 = 10000) lets callers compare
    /// against squared distances without a square root.
    /// </summary>
    static double MaxDistanceToShowNM= 100;
    static Distance MaxDistanceToShow = Distance.FromNauticalMiles(MaxDistanceToShowNM);
    static double MaxDistanceToShowSq => MaxDistanceToShowNM * MaxDistanceToShowNM;

    /// <summary>
    /// Every group of every destination inside the range, whether or not the group is visible;
    /// rebuilt on each search.
    /// </summary>
    private readonly HashSet<Group> _GroupsInRange = new();
    /// <summary>
    /// Sorted copy of _GroupsInRange used for the groups button; rebuilt only when the search found
    /// at least one group.
    /// </summary>
    private readonly List<Group> _GroupsInRangeAlphabetic = new();
    /// <summary>
    /// Number of in-range destinations per group flag; the filter menu shows these as "[n]" after
    /// each group name.
    /// </summary>
    private readonly Dictionary<NameFlags, int> _CountInRangePerGroup = new ();
	private IEnumerable<Group> AllGroups => lorriRo.Data.Destination.Group.AllGroups;
	public List<Group> VisibleGroups(IEnumerable<Group> srcGroups) => srcGroups.Where(g => g.IsVisible).ToList();
	/// <summary>
	/// Holds destinations in the same order as the rows in the scroll panel. Previous/Next
	/// navigation and the index and count sent to the detail form depend on this order.
	/// </summary>
	public readonly List<Data.Destination> ShownDestinations = new();
    public Data.Destination SelectedDestination { get; private set; }
    /// <summary>
    /// SearchLocation must be set before OnConstruct, because construction runs the range search
    /// against it.
    /// </summary>
    private DestinationsForm(IForm owner, Coordinate searchLocation) : base(owner)
    {
        SearchLocation = searchLocation;
        OnConstruct();
    }

    /// <summary>
    /// Runs once per process, so the handler is static and works through ActiveInstance; with no
    /// open form it returns at once.
    /// </summary>
    static DestinationsForm()
    {
        CurrentState.AviationMap.ImageManager.FinalDraw += ImageManager_FinalDraw;
    }

    /// <summary>
    /// Static and overwritten by OnConstruct: portrait sets both to fit the screen, landscape sets
    /// only the height.
    /// </summary>
    public static int GoodWidth = 500;
    public static bool IsPortrait => Constants.IsPortraitMode;
    public static int GoodHeight = 374;
    /// <summary>
    /// Compares the screen against GoodWidth plus 100; with the default 500 the threshold is 600
    /// px.
    /// </summary>
    public static bool IsNarrow => Constants.ScreenWidth < GoodWidth + MaxMultiGroupsStringLength;
    /// <summary>
    /// True when the screen is less than twice GoodHeight tall, e.g. under 748 px with the default
    /// 374.
    /// </summary>
    public static bool IsShort => Constants.ScreenHeight < 2 * GoodHeight;

    /// <summary>
    /// The order matters: the frame must exist before the title bar and buttons, and the search
    /// must run before _AddTopButtons, which reads _GroupsInRangeAlphabetic. The scroll panel is
    /// placed under the last top control, and the groups button is refreshed last so it shows only
    /// visible in-range groups.
    /// </summary>
    private void OnConstruct()
    {
        _noTitleBarCloseButton = false;

        int visibleWidth = Constants.ScreenWidth;
        int visibleHeight = Constants.ScreenHeight;

        if (IsPortrait)
        {
            // Portrait uses the full screen width and the height SearchResultsView gives for zero
            // rows; landscape keeps the width and takes the full screen height. Both are then
            // clamped to the screen.
            GoodHeight = SearchResultsView.RowCountToFormHeight(0, true);
            GoodWidth = visibleWidth;
        }
        else
        {
            GoodHeight = visibleHeight;
        }
        int width = Math.Min(GoodWidth, visibleWidth);
        int height = Math.Min(GoodHeight, visibleHeight);
        SetFrame(0, 0, width, height);
        _CreateTitleBar();
        AddCloseButton();

        int y = _titleBar.Bottom + 8;
        _VisibleDestinations = FindGroupsAndDestinationsInRange(SearchLocation);
        // The icon bar starts with all groups alphabetically; _UpdateGroupsButton replaces them
        // with the visible in-range groups at the end of OnConstruct.
        List<Group> groupsSorted = Group.AllGroupsAlphabetic;
        List<Group> visGroups = VisibleGroups(_GroupsInRangeAlphabetic);
        _AddTopButtons(MultipleGroupsText(visGroups), groupsSorted, y);
        // LastControl is the New Destination button added last by _AddTopButtons, so the list
        // starts 4 px below the top row.
        y = LastControl.Bottom + 4;

        _AddMainScrollPanel(y);

        _OnConstruct();

        _UpdateGroupsButton();

    }

    /// <summary>
    /// Result of the latest search: destinations in range with at least one visible group, sorted
    /// by distance.
    /// </summary>
    List<Data.Destination> _VisibleDestinations;

    /// <summary>
    /// Only changes the menu title; Filter is used by this form's icon bar.
    /// </summary>
    public enum GroupSelectType { Filter, Assign}

	/// <summary>
	/// A checklist popup of all groups. Its parameters live in static fields because every toggle
	/// rebuilds the menu: the click changes s_NameFlags, sets _isUpdating and shows a fresh menu on
	/// the next tick from the same static values. A close that happens during such an update is
	/// swallowed. Only a real close reports the flags back through s_SetNameFlags, so one menu can
	/// be in use at a time.
	/// </summary>
	public class GroupSelectMenu: PopupMenu
	{
        private static iForm s_Owner;
        private static GroupSelectType s_Type;
        private static NameFlags s_NameFlags;
        private static Dictionary<NameFlags, int> s_CountInRangePerGroup;
        private static Point s_PrevClickPoint;
        private static Action<NameFlags, bool> s_SetNameFlags;
        private static bool _isUpdating;

        /// <summary>
        /// The statics must be assigned before construction, since the constructor reads s_Type and
        /// s_Owner in its base call and s_CountInRangePerGroup and s_NameFlags in its body.
        /// </summary>
        public static void ShowGroupSelectMenu(iForm owner, GroupSelectType type, NameFlags nameFlags, Dictionary<NameFlags, int> countInRangePerGroup, Point prevClickPoint, Action<NameFlags, bool> setNameFlags)
        {
            s_Type = type;
            s_Owner = owner;
            s_NameFlags = nameFlags;
            s_CountInRangePerGroup = countInRangePerGroup;
            s_PrevClickPoint = prevClickPoint;
            s_SetNameFlags = setNameFlags;

            GroupSelectMenu popup = new GroupSelectMenu(prevClickPoint);
            popup.Closed += popup._Menu_Closed;
            popup.Show();
        }
        
        /// <summary>
        /// A null count dictionary means the menu edits one destination's categories: no Select All
        /// or Clear All, no counts, and a different empty-selection prompt.
        /// </summary>
        private static bool s_ForOneDestination => s_CountInRangePerGroup == null;
        
        private void ShowUpdatedMenu(bool isUpdating = true)
        {
            // The rebuild is deferred to the next tick so the current menu can finish closing
            // first; the flag tells _Menu_Closed that this close is part of a rebuild.
            _isUpdating = isUpdating;
            Platform.Instance.ExecuteOnNextTick(() => ShowGroupSelectMenu(s_Owner, s_Type, s_NameFlags, s_CountInRangePerGroup, s_PrevClickPoint, s_SetNameFlags));
        }

        /// <summary>
        /// On a real close the flags are reported with OnClose true, even when empty. If nothing is
        /// selected, the next tick shows a modal prompt and reopens the menu with _isUpdating
        /// false, so closing that menu reports again.
        /// </summary>
        private void _Menu_Closed(object sender, EventArgs e)
        {
            if (_isUpdating)
            {
                _isUpdating = false;
                return;
            }
            s_SetNameFlags(s_NameFlags, true);
            if (s_NameFlags == 0)
            {
                Platform.Instance.ExecuteOnNextTick(delegate() {
                    string prompt = s_ForOneDestination ? "Please select one or more categories. \"Other\" if none are applicable." : "Please select one or more categories to show.";
                    iMessageBox.ShowModal(null, prompt, "No categories selected", iMessageBox.Buttons.OK);
                    ShowUpdatedMenu(false); 
                });
            }
        }

        static string AsTitle(GroupSelectType type) => type == GroupSelectType.Filter ? "Select Categories to Show" : "Select Appropriate Categories";

        /// <summary>
        /// Builds optional Select All and Clear All items, then one item per group in alphabetical
        /// order. Each is labelled with its in-range count, e.g. "Golf [3]", checked when any of
        /// the group's flag bits are in s_NameFlags, and shows the group icon when one is defined.
        /// </summary>
        public GroupSelectMenu(Point prevClickPoint) : base(AsTitle(s_Type), "", Coordinate.Null, prevClickPoint, s_Owner)
		{
			TextIndent = 80;
            DefaultDeferredClickHandling = false;

            if (!s_ForOneDestination)
            {
                AddItem("Select All", null, _SelectAll);
                AddItem("Clear All", null, _ClearAll);
            }

            foreach (Group group in Group.AllGroupsAlphabetic)
            {
                var nInRange = s_ForOneDestination ? "" : $" [{Utilities.GetCount(s_CountInRangePerGroup, group.NameFlag)}]";
                Destination.IconDef icn = Group.GetIcon(group.NameFlag);
                AddItem(group.Name + nInRange, CheckImage(Group.IsAnyFlagSet(s_NameFlags, group.NameFlag)), null, icn == null ? null : icn.Image);
                // The foreach variable is a fresh variable on each pass, so each handler toggles
                // its own group's flag.
                LastAddedItem.ClickHandler = delegate (Coordinate _, Point __, object ___)
                {
                    _ToggleGroupOn(group.NameFlag);
                };
            }
        }
        private void _SelectAll(Coordinate clickCoord, Point clickPoint, object tag)
        {
            _SelectOrClearAll(true);
        }

        private void _ClearAll(Coordinate clickCoord, Point clickPoint, object tag)
        {
            _SelectOrClearAll(false);
        }
        /// <summary>
        /// Select All sets the same eleven flags the range search asks the controller for. Clear
        /// All sets _None, so closing right afterwards triggers the empty-selection prompt.
        /// </summary>
        private void _SelectOrClearAll(bool select)
        {
            if (select)
            {
                s_NameFlags = NameFlags.Restaurants | NameFlags.Campsites | NameFlags.Museums | NameFlags.Lodging | NameFlags.Golf
                    | NameFlags.Skiing | NameFlags.Fishing | NameFlags.Gambling | NameFlags.Hiking | NameFlags.Other | NameFlags.NotSpecified;
            }
            else
            {
                s_NameFlags = NameFlags._None; 
            }
            ShowUpdatedMenu(true);
        }
        private void _ToggleGroupOn(NameFlags flag)
        {
	        s_NameFlags = Group.ToggleFlag(s_NameFlags, flag);
            ShowUpdatedMenu(true);
        }
	}

    /// <summary>
    /// Only flips the flag; nothing is redrawn until UpdateGroupButtonsAndMainPanel runs.
    /// </summary>
    public void ToggleGroupOn(Group group)
    {
        group.IsVisible = !group.IsVisible;
    }
    /// <summary>
    /// The icons update at once, while the list rebuild, which reruns the whole search, waits for
    /// the next tick.
    /// </summary>
    public void UpdateGroupButtonsAndMainPanel()
    {
        _UpdateGroupsButton();
        Platform.Instance.ExecuteOnNextTick(
            delegate ()
            {
                _UpdateMainScrollPanel();
            });
    }

    /// <summary>
    /// Wraps around: with 5 rows and index 0 selected it moves to index 4. With rows present and a
    /// selection missing from the list, IndexOf gives -1, which becomes -2 and wraps to the last
    /// row.
    /// </summary>
    public void PreviousButtonClick(iControl prevBtn, Point mouseLoc, bool isExpanded)
    {
        if (SelectedDestination == null) return;
        int index = ShownDestinations.IndexOf(SelectedDestination);
        index--;
        if (index < 0)
        {
            index = ShownDestinations.Count - 1;
        }
        SelectDestination(ShownDestinations[index], true, isExpanded);
    }

    /// <summary>
    /// Wraps from the last row to index 0; a selection missing from the list (-1) moves to the
    /// first row.
    /// </summary>
    public void NextButtonClick(iControl nextBtn, Point mouseLoc, bool isExpanded)
    {
        if (SelectedDestination == null) return;
        int index = ShownDestinations.IndexOf(SelectedDestination);
        index++;
        if (index >= ShownDestinations.Count)
        {
            index = 0;
        }
        SelectDestination(ShownDestinations[index], true, isExpanded);
    }

    /// <summary>
    /// Also used as the New Destination button width, in IsNarrow, and as the margin trimmed from
    /// the map area in _CalcFocalPoint.
    /// </summary>
    private const int MaxMultiGroupsStringLength = 100;

    /// <summary>
    /// Converts flags to groups in alphabetical order and then to names.
    /// </summary>
    public static string MultipleGroupsText(NameFlags nameFlags, bool show3 = false)
    {
	    return MultipleGroupsText(GroupsByNameFlagAlphabetic(nameFlags), show3);
    }
    
    public static string MultipleGroupsText(List<Group> grps, bool show3 = false)
    {
	    return MultipleGroupsText(grps.Select(g=>g.Name).ToList(), show3);
    }
    /// <summary>
    /// Zero names give "" and one gives the name. Longer lists pass two names, or three with show3,
    /// to LimitLengthWithDots with a 100-char limit. The boolean argument is true exactly when
    /// names remain beyond those passed: false for two, Count &gt; 3 with show3, and always true
    /// without it.
    /// </summary>
    public static string MultipleGroupsText(List<string> names, bool show3)
    {
	    switch (names.Count)
	    {
		    case 0: return "";
		    case 1: return names[0];
		    case 2: return Utilities.LimitLengthWithDots(names[0], names[1], ", ", MaxMultiGroupsStringLength, false);
		    default:
			    bool need3 = names.Count > 3;
			    if (show3)
			    {
				    return Utilities.LimitLengthWithDots(names[0], names[1], ", ", MaxMultiGroupsStringLength, need3, names[2]);
			    }
			    else
			    {
				    return Utilities.LimitLengthWithDots(names[0], names[1], ", ", MaxMultiGroupsStringLength, true);
			    }
	    }	   
    }

    
    private void _CreateTitleBar()
    {
        // A fixed 30 px title bar; NoDrag keeps the form pinned at 0,0, where _isCoordUnderForm
        // and _CalcFocalPoint assume it sits.
        TitlebarHeight = 30;
        TitleBarBackground = DestinationDetailForm.S_TitleBarBackBrush;
        NoDrag = true;

        TitlebarText = "Destinations";
    }
    private void _AddMainScrollPanel(int y)
    {
        // Fills the form below y with 2 px side margins and an 8 px bottom margin.
        MainScrollPanel = new ScrollablePanel(this, 2,
            y,
            Width - 4,
            Height - y - 8,
            true, true);
        MainScrollPanel.AllowInitialVelocityForMissingScrollbar = false;
        MainScrollPanel.BackColor = DestinationDetailForm.OceanTealColor;
        _UpdateMainScrollPanel();
    }

    /// <summary>
    /// Clears rows and scroll position, then reruns the search, so visibility changes and server
    /// updates take effect and the group counts are refreshed. Rows step by the row bottom plus 2
    /// plus 2 more: the first row at y=4 with height 50 ends at 54, and the next starts at 58.
    /// </summary>
    private void _UpdateMainScrollPanel()
    {
        MainScrollPanel.DrawnControls?.Clear();
        MainScrollPanel.ScrollY = 0;
        int y = 4;
        _VisibleDestinations = FindGroupsAndDestinationsInRange(SearchLocation);
        ShownDestinations.Clear();
        foreach (Data.Destination dst in _VisibleDestinations)
        {
            y = AddRowForDestination(dst, y) +2;
        }
        MainScrollPanel.Draw("_UpdateMSP");
    }

    /// <summary>
    /// Rebuilds only when the sync actually moved the data version forward, e.g. from 7 to 8; a
    /// sync that leaves the version unchanged keeps the current form.
    /// </summary>
    private void OnServerSyncEvent(Data.Destination.ClientServer.ResultClass result)
    {
        if (!_isEnabled) return;
        if (result.ResultUpdateVersion > result.InitialUpdateVersion)
        {
            RefreshForm();
        }
    }
    /// <summary>
    /// Fixed for the life of the form; RefreshForm reopens a new form with this same location.
    /// </summary>
    Coordinate SearchLocation;
    
    protected override void _OnShown()
    {
        base._OnShown();
        _isEnabled = true;
        Data.Destination.ClientServer.ServerSyncEvent += OnServerSyncEvent;
        // Brings the aircraft's position into the free map area beside the form when it opens.
        ShowPointsOnMap(CurrentState.Aircraft.Location);
    }


    protected override void _OnClosing()
    {
        _isEnabled = false;
        Data.Destination.ClientServer.ServerSyncEvent -= OnServerSyncEvent;
        // Removes the aircraft-to-destination route that SelectDestination drew.
        RouteLayer.TempRoute = null;
        base._OnClosing();
    }
    protected override void _OnClosed()
    {
        base._OnClosed();
        // The check keeps a newer form registered when an older one finishes closing after
        // OpenOrCreateForm has replaced it.
        if (ActiveInstance == this) ActiveInstance = null;
    }
    protected override void Dispose(bool disposing)
    {
        if (ActiveInstance == this) ActiveInstance = null;

		base.Dispose(disposing);
    }

    public override bool IsActive { get { return ActiveInstance == this && !IsClosing; } }

    /// <summary>
    /// Asks the controller for every category within range first, and ToList runs that query to the
    /// end. It then filters the cached destinations and sorts by squared distance, which gives the
    /// same order as true distance. The alphabetic group list is rebuilt only when at least one
    /// group was found in range.
    /// </summary>
    private List<Data.Destination> FindGroupsAndDestinationsInRange(Coordinate SearchLocation)
    {
        List<Data.Destination> dsts;
        float nearestDist;
        // MAke sure all destinations are available, but only update the visable ones
        var all = Data.Destination.Controller.Instance.FindDestinations(SearchLocation, MaxDistanceToShow, true,
            NameFlags.Restaurants | NameFlags.Campsites | NameFlags.Museums | NameFlags.Lodging | NameFlags.Golf
            | NameFlags.Skiing | NameFlags.Fishing | NameFlags.Gambling | NameFlags.Hiking | NameFlags.Other | NameFlags.NotSpecified);
        List<Data.Destination> allT = all.ToList();

        double cosLt = SearchLocation.CosLatitude;
        GetVisibleDestinationsInRange(SearchLocation, MaxDistanceToShowNM, out dsts, out nearestDist);

        if (dsts.Count > 0)
        {
            dsts.Sort(delegate (Data.Destination a, Data.Destination b)
            {
                return (SearchLocation.FindApproxNauticalMilesSquaredAtLatitude(a.Location, cosLt))
                    .CompareTo(SearchLocation.FindApproxNauticalMilesSquaredAtLatitude(b.Location, cosLt));
            });
        }
        if (_GroupsInRange.Count > 0)
        {
            _GroupsInRangeAlphabetic.Clear();
            foreach (var g in _GroupsInRange)
            {
                _GroupsInRangeAlphabetic.Add(g);
            }
            _GroupsInRangeAlphabetic.Sort(delegate (Group a, Group b)
            {
                return a.Name.CompareTo(b.Name);
            });
        }
        return dsts;
    }
    void GetVisibleDestinationsInRange(Coordinate SearchLocation, double maxDistanceToShow, out List<Data.Destination> visibleDestinations, out float nearestDist)
    {
        // Works on squared nautical miles: a limit of 100 gives 10000, so a destination at 120 nm
        // (14400) is skipped.
        double maxDistanceToShowSq = maxDistanceToShow * maxDistanceToShow;

        _CountInRangePerGroup.Clear(); 
        visibleDestinations = new List<Data.Destination>();
        _GroupsInRange.Clear();
        double nearestSq = double.MaxValue;
        bool hasSearchLocation = SearchLocation.IsValid;
        // LastSearchLocation is static, so a distance cached on a destination stays valid across
        // forms reopened at the same location.
        bool hasChangedSearchLocation = hasSearchLocation && SearchLocation != LastSearchLocation;
        double cosLat = SearchLocation.CosLatitude;
        
        foreach (var dst in Data.Destination.CachedDestinations)
        {
            if (hasSearchLocation)
            {
                Coordinate loc = dst.Location;
                if (loc.IsNull)
                {
                    Log.WarnLimited($"Destination has no location nor Airport Code", dst.Name);
                    continue;
                }
                double distSq = dst.CurrentSearchDistanceSq;
                // A cached value of 0 counts as not yet computed, so a destination exactly at the
                // search point is recomputed each pass.
                if (hasChangedSearchLocation || distSq == 0)
                {
                    distSq = SearchLocation.FindApproxNauticalMilesSquaredAtLatitude(loc, cosLat);
                    dst.CurrentSearchDistanceSq = distSq;
                }
                // The nearest distance covers every located destination, including those beyond
                // range and those in hidden groups.
                if (distSq < nearestSq)
                {
                    nearestSq = distSq;
                }
                if (distSq > maxDistanceToShowSq) continue;
            }
            else
            {
                // Without a valid search location there is no range filter and no null-location
                // check; every destination passes, and DistanceString shows an empty string for
                // it.
                dst.CurrentSearchDistanceSq = double.MaxValue; 
            }
            if (AnyGroupIsVisible(dst))
            {
                visibleDestinations.Add(dst);
            }

            // Counting happens even for destinations with no visible group, so the menu counts
            // show everything in range, not just what is listed.
            foreach (var group in dst.MyGroups)
            {
                _GroupsInRange.Add(group);
                Utilities.IncrementCount(_CountInRangePerGroup, group.NameFlag);

            }
        }
        // Converts back to nautical miles, e.g. 2.25 gives 1.5; with no located destination it
        // stays float.MaxValue.
        nearestDist = nearestSq < double.MaxValue ? (float)Math.Sqrt(nearestSq) : float.MaxValue;
        LastSearchLocation = hasSearchLocation ? SearchLocation : Coordinate.Null;

    }


    /// <summary>
    /// Checks groups in the destination's MyGroups order and returns the first visible one, or null
    /// when all are hidden or there are none.
    /// </summary>
    static Group FirstVisibleGroup(Data.Destination dst)
    {
	    foreach (var group in dst.MyGroups)
	    {
		    if (group.IsVisible)
		    {
			    return group;
		    }
	    }
	    return null;
    }

    static bool AnyGroupIsVisible(Data.Destination dst)
    {
	    return FirstVisibleGroup(dst) != null;
    }

    static List<IconDef> ToIcons(List<Group> groups, NameFlags visibleGroupFlags = NameFlags._None)
    {
        return ToIcons(AsFlags(groups), visibleGroupFlags);
    }
    public static List<IconDef> ToIcons(NameFlags groupFlags, NameFlags visibleGroupFlags = NameFlags._None)
    {
        return ToIcons(SplitNameFlags(groupFlags), visibleGroupFlags);
    }
    /// <summary>
    /// Flags without an icon are dropped. Icons for visible flags come first in the input order,
    /// then the rest. For Golf, Lodging and Skiing with only Lodging visible, the result is
    /// Lodging, Golf, Skiing. A visibleGroupFlags of _None means all are visible, not none.
    /// </summary>
    private static List<IconDef> ToIcons(IEnumerable<NameFlags> groupFlags, NameFlags visibleGroupFlags = NameFlags._None)
    {
	    bool allVisible = visibleGroupFlags == NameFlags._None;
     	List<IconDef> icons = new List<IconDef>();
	    List<IconDef> used = new List<IconDef>();
        foreach (var flag in groupFlags)
	    {
            IconDef icon = Group.GetIcon(flag);
            if (icon != null)
            {
                if (allVisible || (flag & visibleGroupFlags) != 0)
                {
                    icons.Add(icon);
                }
                else
                {
                    used.Add(icon);
                }
            }
        }
	    icons.AddRange(used);
        return icons;
    }


    /// <summary>
    /// Adds the destination to ShownDestinations before the row is built, keeping the list in row
    /// order. Each row is a fixed 470 by 50 panel at x=8.
    /// </summary>
    private int AddRowForDestination(Data.Destination dst, int y)
    {
        ShownDestinations.Add(dst);
        Rectangle rect = new Rectangle(8, y, 470, 50);
        ResultRow resultListRow = new ResultRow(dst, rect, _DestinationButtonClick);
	    _AddRowContents(resultListRow, dst, 0, 50, false);
	    MainScrollPanel.AddControl(resultListRow);
        return resultListRow.Bottom + 2;
    }

	/// <summary>
	/// Lays out left to right: up to 4 icons, a 60 px airport code label, then the name. With a 50
	/// px parent the labels start at (50-22)/2 = 14. The icon slot always reserves 4 icons, so x
	/// goes 6, then 163, then 227, and the 230 px name ends at 457 inside the 470 row. The button
	/// form tags the destination so _DestinationButtonClick can find it.
	/// </summary>
	private iControl _AddRowContents(IControlParent parent, Data.Destination dst, int y, int parentH, bool innerButton)
	{
		int x = 6;
		int h = 22;
        int submY = (parentH - h) / 2;
		int subY = submY;

		List<IconDef> icons = ToIcons(dst.GroupNameFlags, visibleGroupFlags: VisibleGroupFlags());
		x = AddIconsToRow(parent, icons, x, y, parentH, 4);


		iLabel airportCodeLabel = new iLabel(dst.AirportCode, new Rectangle(x, y + subY, 60, h), 2, AirportCodeStyle);
		x = parent.AddControl(airportCodeLabel).Right + 4; 
        
		if (innerButton)
		{
			iButton b = new iButton(dst.Name, x, y, 180, _DestinationButtonClick);
			b.Tag = dst;
			return parent.AddControl(b);
		}
		else
		{
			iLabel nameLabel = new iLabel(dst.Name, new Rectangle(x, y + 2, 230, parentH - 4), 5, NameStyle);
			nameLabel.IsTextCentered = true;
			return parent.AddControl(nameLabel);
		}
	}

	/// <summary>
	/// Icons are 36 px squares with 3 px gaps, centred vertically ((50-36)/2 = 7 for a row). The
	/// returned x advances by the full width for maxNIcons, 4*39-3+4 = 157, however many icons were
	/// drawn, so the following columns line up in every row.
	/// </summary>
	private static int AddIconsToRow(IControlParent parent, List<IconDef> icons, int x, int y, int parentH, int maxNIcons)
	{
		int rectW = 36;
		int rectH = 36;
		int startX = x;
		int submY = (parentH - rectH) / 2;
		int rectY = y + submY;
		int nIcons = 0;
		int groupWidth;
        foreach (var icn in icons)
		{
			iImage im = icn.Image;
			iPictureBox icon = new iPictureBox(new Rectangle(startX, rectY, rectW, rectH), null, im, null);
			startX = parent.AddControl(icon).Right + 3;
			nIcons++;
			if (nIcons >= maxNIcons) break;
		}
		const int iconsOffset = 4;
		groupWidth = maxNIcons * (36+3) - 3;

		x += groupWidth + iconsOffset;
		return x;
	}
	/// <summary>
	/// double.MaxValue means no search location and gives "". Above 999 squared (998001) it gives
	/// "&gt; 1Knm"; otherwise the rounded root, e.g. 2500 gives "50 nm".
	/// </summary>
	public static string DistanceString(Destination dst)
	{
		if (dst.CurrentSearchDistanceSq == double.MaxValue)
		{
			return "";
		}
		if (dst.CurrentSearchDistanceSq > 999 * 999)
		{
			return "> 1Knm";
		}
        return $"{(int)Math.Round(Math.Sqrt(dst.CurrentSearchDistanceSq))} nm";
    }
    /// <summary>
    /// Rows and inner buttons carry the destination in Tag; a control with any other Tag is
    /// ignored.
    /// </summary>
    private void _DestinationButtonClick(iControl c, Point mouseLoc)
    {
        Data.Destination dst = c.Tag as Data.Destination;
        if (dst == null) return;
        SelectDestination(dst, true, false);
    }

    /// <summary>
    /// From the form, this notifies Destination, pans the map and builds a two-waypoint route from
    /// the aircraft to the destination for RouteLayer; a null destination clears the route. The
    /// detail form opens in every case, with index -1 when the destination is not among the shown
    /// rows.
    /// </summary>
    public void SelectDestination(Data.Destination dst, bool fromForm, bool isExpanded)
    {
        SelectedDestination = dst;
        if (fromForm)
        {
            Data.Destination.OnDestinationSelectedOnForm(dst);
            if (dst != null)
            {
                ShowPointsOnMap(dst.Location);
                WaypointList temp = new WaypointList();

                AircraftState acs = AircraftState.Current;
                temp.Add(new Waypoint(temp, acs.Location));
                temp.Add(new Waypoint(temp, dst.Location));
                // Relies on FlightPhase ordering, so any phase declared after TaxiIn, with a valid
                // altitude, counts as in flight.
                if (acs.FlightPhase > FlightPhase.TaxiIn && acs.Altitude.IsValid)
                {
                    // In flight, already off ground, so the origin should be of higher altitude in
                    // order to calculate descent
                    temp.SetAllUniformAltitude(acs.Altitude, false);
                    Waypoint orign = temp[0];
                    orign.IsInFlightOrigin = true;
                    orign.TargetAltitude = acs.Altitude;
                    orign.ExpectedAltitude = acs.Altitude;
                }
                temp.UpdateRouteData();
                RouteLayer.TempRoute = temp;
            }
            else
            {
                RouteLayer.TempRoute = null;
            }
        }
		DestinationDetailForm.OpenForm(this, dst, ShownDestinations.IndexOf(dst), ShownDestinations.Count, isExpanded); 
        
    }

    private const int _groupButtonsLeftMargin = 10;
    private const int _xGap = 4;
    private iIconsBar _multiGroupButton;
    /// <summary>
    /// Lays out a "Types" label, the 248 px category icon bar that opens the filter menu, and a New
    /// Destination button centred in the space left over. With a 500 px form the label ends at 60,
    /// the bar spans 62 to 310, the remaining 90 px is halved, and the button spans 355 to 455.
    /// </summary>
    private void _AddTopButtons(string multipleGroupsText, List<Group> groupsToShow, int y)
    {
        DrawnPanel.BackColor = (Color)DestinationDetailForm.OceanTealColor;
        int x = _groupButtonsLeftMargin;
        iLabel lab = new iLabel("Types", new Rectangle(x, y + 14, 50, 22), 0, DestinationDetailForm.LabelStyle);
        x = this.AddControl(lab).Right + 2;

        var icons = ToIcons(groupsToShow);

        iIconsBar ib = iIconsBar.New(icons, new Rectangle(x, y, _groupButtonWidth, 50), iIconsBar.TextLocation.None, true);
        _multiGroupButton = ib;
        ib.Tag = groupsToShow;
        ib.Font = iFonts.Tahoma10;
        ib.TextColor = GroupTextColor;
        this.AddControl(ib);

		ib.SetClick(delegate (iControl _, Point clickPoint)
		{
			// Passes the live count dictionary, which is non-null, so the menu runs in filter mode
			// with counts and Select All and Clear All.
			DestinationsForm.GroupSelectMenu.ShowGroupSelectMenu(this, DestinationsForm.GroupSelectType.Filter, VisibleGroupsAsFlags(), _CountInRangePerGroup, clickPoint, _SetVisibleFlags);

		});
		x = ib.Right;

		int avail = Width - x - _addDestButtonWidth;
		x += avail / 2;
        iButton addDest = new iButton("New\nDestination", x, y, _addDestButtonWidth);
        addDest.Font = iFonts.Tahoma10;
		this.AddControl(addDest);
		addDest.Click += delegate (iControl _, Point clickPoint)
		{
			// The new, empty destination becomes the selection while the edit form is open;
			// RefreshForm is its callback and rebuilds this form afterwards.
			SelectedDestination = new Data.Destination();
			EditDestinationForm.OpenForm(this, SelectedDestination, true, RefreshForm); 
		};
	}
    /// <summary>
    /// Visibility is applied either way, but only a close rebuilds the groups button and list,
    /// since each rebuild reruns the search.
    /// </summary>
    private void _SetVisibleFlags(NameFlags flags, bool OnClose)
    {
	    if (OnClose)
	    {
		    SetVisibleGroupsFromFlags(flags);
		    UpdateGroupButtonsAndMainPanel();
            return;
	    }
        SetVisibleGroupsFromFlags(flags);
    }

    /// <summary>
    /// Rebuilds by reopening a whole new form at the same location, which closes this instance
    /// through OpenOrCreateForm.
    /// </summary>
    void RefreshForm()
    {
        Platform.Instance.ExecuteFirstOnNextTick(
            delegate ()
            {
                OpenOrCreateForm(SearchLocation);
            });
    }
    
    /// <summary>
    /// Shows only groups that are both in range and visible, and redraws just that control.
    /// </summary>
    private void _UpdateGroupsButton()
    {
	    List<Group> visibleGroups = VisibleGroups(_GroupsInRangeAlphabetic);
	    this._multiGroupButton.UpdateIcons(DestinationsForm.ToIcons(visibleGroups)); 
        DrawnPanel.QuickDraw(_multiGroupButton);
    }

    static int _groupButtonWidth = 248; // round to fit whole icons
    /// <summary>
    /// Skips frames while the map is being pinched. Pixel size is measured at the selected
    /// destination, or at the aircraft when nothing is selected, before drawing the highlights.
    /// </summary>
    private static void ImageManager_FinalDraw(ImageLayerManager ilm)
    {
        if (ActiveInstance == null) return;
        AviationMap map = AviationMap.Instance;
        if (map.IsPinchInProgress) return;
        Coordinate queryLoc = ActiveInstance.SelectedDestination != null ? ActiveInstance.SelectedDestination.Location : ActiveInstance.QueryCoordinate;
        ObjectHightLighter.CurrentPixelSize = map.ApproxDistancePerPixelX(queryLoc);
        ActiveInstance._HighlightSelection(ilm);
    }

    public static Airport.Header SelectedAirport = Airport.Header.Null;
    private static ObjectHightLighter HL = new(true);
    /// <summary>
    /// Draws nothing until a destination is selected. After a pan, _ShowPointsOnMap sets the
    /// earliest render count, so highlighting waits for BaseZoom 1 and a newer render, then clears
    /// the gate. It then circles the aircraft and the destination. On every frame it moves the
    /// route origin to the current location so the line follows the aircraft.
    /// </summary>
    private bool _HighlightSelection(ImageLayerManager ilm)
    {
        if (UI.Instance.AreContextOptionsShowing || ActiveInstance == null || ActiveInstance.SelectedDestination == null || MainScrollPanel == null)
            return false;
        if (UI.Instance.EarliestRenderCountToHighlightSearchResult > 0)
        {
            if (ilm.BaseZoom != 1 || AviationMap.Instance._map.RenderCount < UI.Instance.EarliestRenderCountToHighlightSearchResult)
                return false;
            else
            {
                UI.Instance.EarliestRenderCountToHighlightSearchResult = 0;
            }
        }

        if (ActiveInstance.QueryCoordinate.IsValid)
        {
            if (AviationMap.Instance._map.RenderCount >= UI.Instance.EarliestRenderCountToHighlightSearchResult)
            {
                HL.DrawCircle(ilm, ActiveInstance.QueryCoordinate, 40, _groupButtonsLeftMargin);
            }
        }

        var dest = ActiveInstance.SelectedDestination;
        if (dest == null) return false;

        if (AviationMap.Instance.IsMouseDownOverRoute) return false;
        HL.IsQuickDraw = CurrentState.AviationMap.QuickDrawMode;
        int w2 = Width / 2;
        int h2 = Height / 2;
        int x1 = Location.X + w2;
        int y1 = Location.Y + h2;
        WaypointList tempRoute = RouteLayer.TempRoute;
        if (tempRoute != null && tempRoute.Count > 1)
        {
            tempRoute[0].Location = CurrentState.PersistentState.CurrentLocation;
        }

        // The line start is the form's centre in screen coordinates.
        HL.LineStart = new Point(x1, y1).ToSK();
        HL.HalfFormWidth = 0;

        if (AviationMap.Instance._map.RenderCount >= UI.Instance.EarliestRenderCountToHighlightSearchResult)
        {
            HL.DrawCircle(ilm, dest.Location, 120, 12);
        }
	       
        return true;
    }

    static Coordinate LastSearchLocation = Coordinate.Null;
    /// <summary>
    /// Highlights and pixel-size measurement use the aircraft position, not SearchLocation.
    /// </summary>
    Coordinate QueryCoordinate => CurrentState.Aircraft.Location;

    #region Zooming and Scolling on Map

    protected bool _centerOnFocalPoint;
    protected bool _allowZoom;
    protected bool _forceZoom => true;
    /// <summary>
    /// A one-shot suppression: the next ShowPointsOnMap(c1, c2, minScale) call clears it and does
    /// nothing.
    /// </summary>
    protected bool _skipNextFocus;

    /// <summary>
    /// By default minScale is the current map scale clamped between the zoom-level 12 and 19
    /// scales, then capped at the current scale. Because _forceZoom is true, the method always goes
    /// on to the three-argument overload, whatever the under-form checks return.
    /// </summary>
    internal void ShowPointsOnMap(Coordinate c2, int minScale=0)
    {
        if (minScale <= 0)
        {
            minScale = MathUtil.Clamp(AviationMap.Instance.Scale, AviationMap.ScalesPerZoomLevel[12], AviationMap.ScalesPerZoomLevel[19]);
        }
        Coordinate c1 = CurrentState.PersistentState.CurrentLocation;
        var distC1C2 = Utilities.Geo.FindDistance(c1, c2);
        bool c1Under = _isCoordUnderForm(c1);
        bool c2Under = _isCoordUnderForm(c2);
        _allowZoom = true;
        minScale = Math.Min(AviationMap.Instance.Scale, minScale);
        if (!_forceZoom && !c1Under && !c2Under)
        {
            _skipNextFocus = false;
            return; // out of line of fire, don't move. Might be too far from here to be of use
        }
        ShowPointsOnMap(c1, c2, minScale);
    }
    internal void ShowPointsOnMap(Coordinate c1, Coordinate c2, int minScale)
    {
        if (_skipNextFocus)
        {
            _skipNextFocus = false;
            return;
        }
        // Deferred one tick so the map move happens after the current UI work has finished.
        Platform.Instance.ExecuteOnNextTick(delegate ()
        {
            _ShowPointsOnMap (c1, c2, minScale);
        });
    }
    /// <summary>
    /// A point counts as hidden when it projects into the screen's edge bands (80 px on the left
    /// and bottom, 40 px on the top and right) or into the form's area plus 7 px, e.g. x=30 is
    /// always hidden.
    /// </summary>
    private bool _isCoordUnderForm(Coordinate c)
    {
        int x, y; 
        AviationMap.Instance.Projection.CoordToScreenXY(c, out x, out y);
        if (x < 40 * 2 || y < 40 || x > Constants.Width - 40 || y > Constants.Height - 40 * 2) return true;
	    if (x < this.Width + 7 && y < this.Height + 7) return true;
	    return false;
    }

    private void _ShowPointsOnMap(Coordinate c1, Coordinate c2, int minScale)
    {
        Rectangle scrnArea;
        Point focalPoint = _CalcFocalPoint(c1, c2, out scrnArea);
        // Arms the highlight gate so circles wait for the first render after this move.
        UI.Instance.EarliestRenderCountToHighlightSearchResult = AviationMap.Instance._map.RenderCount + 1;
		ShowPointsOnMap(c1, c2, scrnArea, focalPoint, 
            minScale, _allowZoom);
    }

    /// <summary>
    /// The free map area lies right of the form in landscape, or below it in portrait, or past the
    /// EFIS viewport when that is active. Its size shrinks by 100 px per axis and its origin moves
    /// in by 50. The focal point is the screen centre plus half the form offset. On a 1280x800
    /// landscape screen with a 500 px form, the area is (550, 50, 680, 700) and the focal point is
    /// (890, 400), or (870, 400) when both points share a longitude.
    /// </summary>
    private Point _CalcFocalPoint(Coordinate c1, Coordinate c2, out Rectangle scrnArea)
    {
        int scrnOrgX = Constants.IsPortraitMode ? 0 : Width;
        int scrnOrgY = Constants.IsPortraitMode ? Height : 0;
		bool efisIsActive = lorriRo.EFIS.Instance.IsActive;
		if (efisIsActive)
        {
			if (Constants.IsPortraitMode)
			{
				scrnOrgY = lorriRo.EFIS.Instance.ViewportBounds.Bottom;
			}
			else
			{
				scrnOrgX = lorriRo.EFIS.Instance.ViewportBounds.Right;
			}
		}

        int scrnRefX = scrnOrgX >> 1;
        int scrnRefY = scrnOrgY >> 1;

        int scrnW = (Constants.Width - scrnOrgX) - MaxMultiGroupsStringLength;
        int scrnH = (Constants.Height - scrnOrgY) - MaxMultiGroupsStringLength;
        scrnOrgX += 50;
        scrnOrgY += 50;

        if (Constants.IsPortraitMode)
        {
            // off-center
            scrnRefY -= 50;
        }
		else if (c1.Longitude.BaseUnits == c2.Longitude.BaseUnits)
		{
			scrnRefX -= 20;
		}
        scrnArea = new Rectangle(scrnOrgX, scrnOrgY,
            scrnW,
            scrnH);
      
        Angle angle = Angle.Zero;           
        var focalPoint = MathUtil.Rotate(scrnRefX, scrnRefY, angle);
        return new Point((Constants.Width >> 1) + focalPoint.X, 
            (Constants.Height >> 1) + focalPoint.Y);
    }

    /// <summary>
    /// The centre is c1 unless centerC1 is false, in which case it is the base-unit average. The
    /// point extent is twice the length of the base-unit difference, compared with the diagonal of
    /// the screen area. Distance sets a zoom cap: under 100 nm level 17, under 250 level 18, over
    /// 700 level 20, otherwise 19. The scale is clamped between minScale and the largest scale,
    /// then, unless a clamp applied, snapped to a nearby step.
    /// </summary>
    public static void ShowPointsOnMap(Coordinate c1, Coordinate c2, Rectangle scrnArea, 
        Point focalPoint, int minScale, bool allowZoom , bool centerC1 = true)
	{
		// Addition binds tighter than the shift, so this is (a + b) >> 1, the average of the two
		// base-unit values.
		Coordinate midPoint = centerC1 ? c1 : Coordinate.FromBaseUnits(c1.Latitude.BaseUnits + c2.Latitude.BaseUnits >> 1, 
            c1.Longitude.BaseUnits + c2.Longitude.BaseUnits >> 1);
		Coordinate extent = Coordinate.FromBaseUnits(Math.Abs(c2.Latitude.BaseUnits - c1.Latitude.BaseUnits),
            Math.Abs(c2.Longitude.BaseUnits - c1.Longitude.BaseUnits));
		double coordExtent = 2 * Math.Sqrt((double)extent.Latitude.BaseUnits * extent.Latitude.BaseUnits + (double)extent.Longitude.BaseUnits * extent.Longitude.BaseUnits);
        AviationMap map = AviationMap.Instance;
        int distNM = (int)c1.FindDistance(c2).InNauticalMiles;
        int zoom = distNM < 250 ? distNM < 100 ? 17 : 18 : distNM > 700 ? 20 : 19;
        minScale = Math.Min(minScale, AviationMap.ScalesPerZoomLevel[zoom]);

        Coordinate c1S = map.Projection.ScreenXYToCoord(scrnArea.X, scrnArea.Y);
        Coordinate c2S = map.Projection.ScreenXYToCoord(scrnArea.Right, scrnArea.Bottom);
        Coordinate scrnExtent = Coordinate.FromBaseUnits(c2S.Latitude.BaseUnits - c1S.Latitude.BaseUnits,
            c2S.Longitude.BaseUnits - c1S.Longitude.BaseUnits);
        double coordScrnExtentNoVFix = Math.Sqrt((double)scrnExtent.Latitude.BaseUnits * scrnExtent.Latitude.BaseUnits + (double)scrnExtent.Longitude.BaseUnits * scrnExtent.Longitude.BaseUnits);
        double coordScrnExtent = coordScrnExtentNoVFix;
        double scaleRatio = coordExtent / coordScrnExtent;
        // The ratio is floored at 0.01 and then multiplied by 2.5, so the points fill about 40% of
        // the area's diagonal.
        if (scaleRatio < 0.01) scaleRatio = 0.01;
        double scaleRatioX = 2.5 * scaleRatio;

        int scaleN = (int)(map.Scale * scaleRatioX);
        int minScaleFound = 0; // if the location is zoomed out too far, maintain the current zoom
        if (scaleN < minScale)
        {
            // The ratio is rescaled to match the clamped scale, e.g. a target of 500 below a
            // minScale of 800 turns a ratio of 0.5 into 0.8.
            scaleRatioX = scaleRatioX * minScale / scaleN;
            minScaleFound = minScale;

        }
        else if (scaleN  >AviationMap.ScalesPerZoomLevel.Last())
        {
            var max = AviationMap.ScalesPerZoomLevel.Last();
            scaleRatioX = scaleRatioX * max / scaleN;
            minScaleFound = max;
        }
        if (!allowZoom)
        {
            minScaleFound = 0;
            scaleRatioX = 1;
        }
        else if (coordExtent > 42e3 && (int)AviationMap.Instance.MapModeType >= (int)AviationMap.ModeType.Raster && scaleRatioX < 1.3 && scaleRatioX > 0.42)
        {
            scaleRatioX = 1;
        }
        if (minScaleFound != 0)
        {
            scaleN = minScaleFound;
        }
        else
        {
            scaleN = (int)(map.Scale * scaleRatioX);
            if (scaleRatioX != 1)
            {
                int ierations = 0;
                var curScale = scaleRatioX;
                bool zoomIn = scaleRatioX < 1;
                const int acuracyPct = 60;
                int zoomDirection = zoomIn ? -1 : 1;
                var curZoom = map.Scale;
                // Steps through scales with GetNextScale up to 12 times and accepts the first
                // candidate within 0.6 to 1.69 of the target. For a target of 2000 and a candidate
                // of 1500 the ratio is 1.33, so 1500 is used. If none fits, the unsnapped target
                // stays.
                do
                {
                    var sr = zoomIn ? curScale : 1 / curScale;
                    curZoom = CurrentState.App.GetNextScale(zoomIn, zoomDirection, curZoom, sr);
                    curScale = (double)scaleN / curZoom;

                    if (curScale > acuracyPct/100.0 && curScale < 1.69)
                    {
                        scaleN = curZoom;
                        break;
                    }
                    ierations++;
                }
                while (ierations < 12);
            }
        }
        _SetMapPosition(focalPoint, midPoint, scaleRatioX, scaleN);
	}

    /// <summary>
    /// Applies the position at once with the ratio, then again through ExecuteDelayedAction with a
    /// ratio of 1 at the same scale.
    /// </summary>
    private static void _SetMapPosition(Point focalPoint, Coordinate ctr, double scaleRatio, int newScale)
    {
        __SetMapPosition(focalPoint, ctr, scaleRatio, newScale);
        Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(-10), delegate ()
        {
            __SetMapPosition(focalPoint, ctr, 1, newScale);
        });

    }
    /// <summary>
    /// Computes where the focal point falls at the new scale and offsets the centre so that ctr
    /// lands there, scaled by scaleRatio. For example, if the focal point maps 0.1 degrees east of
    /// the old centre, the centre is set 0.1 degrees west of ctr. Turning off airplane tracking
    /// keeps the map from recentring on the aircraft.
    /// </summary>
    private static void __SetMapPosition(Point focalPoint, Coordinate ctr, double scaleRatio, int newScale)
    {
        AviationMap map = AviationMap.Instance;
        Coordinate oldCtr = map.CenterLocation;
        // Reset map projection and set focal point. Setting the scale after a projection has run 
        //  can have unexpected results, such as large negative numbers for Longitude.
        map.Projection.PreCompute(map.ZoomLevel, map.CenterLocation, newScale, map.Rotation);
        Coordinate newCtr = map.Projection.ScreenXYToCoord(focalPoint.X, focalPoint.Y);
        Coordinate focalPointOffset = Coordinate.FromBaseUnits(oldCtr.Latitude.BaseUnits - newCtr.Latitude.BaseUnits, oldCtr.Longitude.BaseUnits - newCtr.Longitude.BaseUnits);
        long latOffSet = (long)(scaleRatio * focalPointOffset.Latitude.BaseUnits);
        focalPointOffset.Latitude = Coordinate1.FromBaseUnits(latOffSet);
        long lonOffSet = (long)(scaleRatio * focalPointOffset.Longitude.BaseUnits);
        focalPointOffset.Longitude = Coordinate1.FromBaseUnits(lonOffSet);
        Coordinate newCenter = ctr + focalPointOffset;
        map.SetScale(newScale);
        map.TrackingAirplane = false;
        map.CenterLocation = newCenter;
    }
    /// <summary>
    /// The button shares the 100 px value with the group-name length limit.
    /// </summary>
    static int _addDestButtonWidth = MaxMultiGroupsStringLength;
    #endregion

    /// <summary>
    /// A clickable panel that stores its destination in Tag, so the form's shared click handler can
    /// find which destination was picked; it has a gradient background and a 2 px black border.
    /// </summary>
    internal class ResultRow : iPanel
    {
	    public static readonly iBrush BackBrush = null;
	    public static readonly iBrush TextBrush = iBrush.Create(iColors.Black, iColors.Black);
	    public ResultRow(Data.Destination dst, Rectangle rect, Action<iControl, Point> click) : base(rect, BackBrush)
	    {
		    _ConstructRow(dst, click); 
            BGUsesGradient = true;
            ApplyBGUsesGradient();
	    }
  
	    private void _ConstructRow(Data.Destination dst, Action<iControl, Point> click)
	    {
		    this.Tag = dst;
		    IsClickable = true;
		    Click += click;
            BorderPen = iPens.Black_Width2;
	    }

    }
}
