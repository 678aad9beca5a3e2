/*
 * Turns airspaces crossed by the projected route into alerts, groups alerts whose airspaces share
 * a comparable name, and rates each alert by distance and airspace type. Updater runs under the
 * route's airspace lock. It filters each entry by look-ahead distance, altitude band and TFR
 * activity, then passes the survivors to the base ProcessAlertItem. Each newly created
 * AirspaceAlert goes to GroupUpdater, which files it into an existing Group or starts a new one.
 * GroupUpdater drives the member Updater first and then re-rates every group. Members report their
 * lifecycle events to their GroupOwner, which picks a main alert, mirrors its distance and ETA,
 * and keeps inhibition times in a static table keyed by airspace name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using static lorriRo.RouteData;


namespace lorriRo.Alerting;

/// <summary>
/// One alert per airspace entry on the route, shown only through its owning Group. Its Distance and
/// ETA come from the entry's chosen intersection, measured from the route's backward padding
/// offset.
/// </summary>
public class AirspaceAlert : Alert
{
	/// <summary>
	/// Conversion factors from normalized route units to distance and time. Updater fills them from
	/// RouteData and passes them in as the context object.
	/// </summary>
	public struct AlertParameters
	{
		public Distance DistancePerUnit;
		public Time     TimePerUnit;
	}

	public AirspaceQuery.AirspaceEntry AirspaceEntry { get; private set; }
	public bool IsInside { get; private set; }
	/// <summary>
	/// Set by Updater after each ProcessAlertItem call, for non-AGL airspaces only. It selects
	/// "NEAR" instead of "INSIDE" in the header.
	/// </summary>
	public bool IsAboveOrBelow;
	/// <summary>
	/// Set by Group's constructor and ProcessNewAlert, and cleared when the member is dropped. The
	/// null-conditional calls below tolerate an alert that has no group.
	/// </summary>
	public AirspaceAlert.Group GroupOwner { get; private set; }

	/// <summary>
	/// A single builder shared by every instance and reused by GetDescriptionText. Only the
	/// returned string stays valid after the next call.
	/// </summary>
	static StringBuilder _descriptionText;
	/// <summary>
	/// Nine per-type severity tables, indexed by the AirspaceType cast to int and filled by the
	/// static constructor.
	/// </summary>
	static DistanceBasedAlerts[] s_AirspaceAlerts;

	public AirspaceAlert( AirspaceQuery.AirspaceEntry entry,
	 						RouteData_CurrentProjection routeData, AlertParameters parameters ) : 
							base( entry, AlertType.RestrictedAirspace )
	{
		AirspaceEntry = entry;
		// Needs AirspaceEntry to be set first, because the ETA is computed from its
		// FirstIntersectionIndex.
		UpdateETA( parameters, routeData );		
	}

	public override string ToString()
	{
		return AirspaceEntry.ToString();
	}

	public void UpdateETA( AlertParameters parameters, RouteData_CurrentProjection routeData )
	{
		// Starts at the intersection that Updater chose. That choice may already have moved the
		// entry distance to the first altitude-relevant point.
		_UpdateETA( AirspaceEntry.FirstIntersectionIndex, parameters, routeData );
	}

	private void _UpdateETA( int intersectionIndex, AlertParameters parameters, RouteData_CurrentProjection routeData )
	{
		// Subtracting the padding offset makes zero the aircraft's position. Example: entry 300
		// units minus padding 50 gives 250 units; at 40 quarter-feet per unit that is 10,000
		// quarter-feet (2,500 ft).
		var entryDist = AirspaceEntry.Intersections[intersectionIndex].NormalizedEntryDistance;
		entryDist._Units -= routeData.BackwardPaddingNormalizedOffset._Units;
		Distance = Distance.FromQuarterFeet(entryDist._Units * parameters.DistancePerUnit._QuarterFeet);

		// A non-positive time rate gives no usable ETA, so Time.Null is stored instead of zero.
		if (parameters.TimePerUnit.Milliseconds > 0)
			ETA = Time.FromMilliseconds( entryDist._Units * parameters.TimePerUnit.Milliseconds );
		else
			ETA = Time.Null;

		// Within 100 quarter-feet (25 ft) or behind the aircraft, the alert is treated as reached.
		// The exit point then decides whether the aircraft is still inside.
		if (Distance._QuarterFeet <= 100)
		{
			var exitDist = AirspaceEntry.Intersections[intersectionIndex].NormalizedExitDistance;
			exitDist._Units -= routeData.BackwardPaddingNormalizedOffset._Units;
			IsInside = (exitDist._Units > 0);

			// If this crossing is already passed, the method recurses to the next crossing of the
			// same airspace. Distance, ETA and IsInside are then taken from that crossing.
			if (! IsInside && (intersectionIndex+1 < AirspaceEntry.Intersections.Count))
				_UpdateETA(intersectionIndex+1, parameters, routeData);
		}
		else IsInside = false;

	}

	/// <summary>
	/// Each lifecycle override first runs the base behaviour, then forwards the event so the group
	/// can update its own state and main alert.
	/// </summary>
	public override bool OnActive(Time timeBeforeActivation)
	{
		var ret = base.OnActive(timeBeforeActivation);
		GroupOwner?.OnMemberActive(this, timeBeforeActivation);	
		return ret;
	}
	public override void OnStale()
	{
		base.OnStale();
		GroupOwner?.OnMemberStale(this);
	}
	public override void OnDropped(string reason)
	{
		base.OnDropped( reason );
		GroupOwner?.OnMemberDropped(this);
	}

	protected override AlertSeverity OnDetermineSeverity(ref int priorityBoost)
	{
		return _FindSeverityByAirspaceType();
	}


	/// <summary>
	/// Distances beyond ±48,000,000 quarter-feet (12,000,000 ft) are ignored. Otherwise the
	/// severity is looked up in the table for this airspace type at this distance rating.
	/// </summary>
	private AlertSeverity _FindSeverityByAirspaceType()
	{
		if ((Distance._QuarterFeet > 48000000) ||
			(Distance._QuarterFeet < -48000000))
		{
			return AlertSeverity.Ignore;
		}

		var alerts = s_AirspaceAlerts[(int)AirspaceEntry.AirspaceType];
		var distRating = _FindDistanceRating();
		return alerts[distRating];
	}

	DistanceRating _FindDistanceRating()
	{
		// Shifting right by 10 divides the feet by 1024. Example: 20,000 ft >> 10 = 19, which
		// rates Medium. Negative (passed) distances shift to negative values and rate VeryClose.
		var distForRating = Distance.Feet  >> 10;

		if (distForRating > 150)
			return DistanceRating.VeryFar;

		if (distForRating > 60)
			return DistanceRating.Far;

		if (distForRating > 18)
			return DistanceRating.Medium;

		if (distForRating > 6)
			return DistanceRating.Close;

		return DistanceRating.VeryClose;
	}



	/// <summary>
	/// Within 25 ft the header reports NEAR, INSIDE or PASSED. Otherwise it uses the base class's
	/// distance and ETA text. The airspace type and name are always included.
	/// </summary>
	public override string GetHeaderText()
	{
		string inside;
		if (Distance._QuarterFeet <= 100)
		{
			inside = ( IsInside ? (IsAboveOrBelow ? "NEAR" : "INSIDE") : "PASSED" );
		}
		else
		{
			inside = _FindDistanceAndETA();
		}
		return AirspaceEntry.AirspaceType.ToString() + ", " + inside + ", " + AirspaceEntry.Airspace.Name;
	}

	/// <summary>
	/// Members are rendered only by Group._GetDetailedText, which calls GetHeaderText and
	/// GetDescriptionText on each member.
	/// </summary>
	protected override string _GetDetailedText()
	{
		throw new Exception("AirspaceAlert.GetDetailedText() - should never be called.  These always nested inside parent Groups.: " + this);
	}

	/// <summary>
	/// Builds the text lines under a member's header. A TFR adds its activity line, without the
	/// indent. The floor and ceiling follow, with MSL and AGL shortened and any other altitude type
	/// shown by its enum name.
	/// </summary>
	public string GetDescriptionText( string indent )
	{
		GeoShape.IAirspace airspace = AirspaceEntry.Airspace;
		_descriptionText.Length = 0;

		if (airspace is Airspace.TFR)
		{
			var tfr = airspace as Airspace.TFR;
			_descriptionText.AppendLine((tfr.IsActiveNow ? 
				"Now Active:\n" : "Becomes Active:\n" ) + tfr.DateRange.Replace("\n", " "));
		}
			
		// The minimum and maximum altitude sentinels are written as ground level and no limit
		// instead of as numbers.
		if (airspace.LowAltitude == Altitude.MinimumAltitude)
		{
			_descriptionText.AppendLine(indent + "Low Altitude = Ground Level");
		}
		else
		{
			string low = airspace.LowAltitudeType.ToString();
			if (airspace.LowAltitudeType == Airspace.AltitudeType.SpecifiedInFeetMSL)
				low = "msl";
			else if (airspace.LowAltitudeType == Airspace.AltitudeType.SpecifiedInFeetAGL)
				low = "AGL";

			_descriptionText.AppendLine(indent + "Low Altitude = " + airspace.LowAltitude + " (" + low + ")");
		}

		if (airspace.HighAltitude == Altitude.MaximumAltitude)
		{
			_descriptionText.AppendLine(indent + "High Altitude = <No Limit>");
		}
		else
		{
			string high = airspace.HighAltitudeType.ToString();

			if (airspace.HighAltitudeType == Airspace.AltitudeType.SpecifiedInFeetMSL)
				high = "msl";
			else if (airspace.HighAltitudeType == Airspace.AltitudeType.SpecifiedInFeetAGL)
				high = "AGL";

			_descriptionText.AppendLine(indent + "High Altitude = " + airspace.HighAltitude + " (" + high + ")");
		}

		return _descriptionText.ToString();
	}


	public override bool Equals(object obj)
	{
		return Equals(obj as AirspaceAlert);
	}
	/// <summary>
	/// Alerts are equal when they are the same object or their airspaces are equivalent.
	/// GetHashCode hashes the same airspace to stay consistent with this. The == operator still
	/// compares references.
	/// </summary>
	public bool Equals(AirspaceAlert otherAlert)
	{													//	Kludge - can't override "==" if that's what we wanted.
		if (otherAlert == null)
			return false;

		if ((object)this == otherAlert)
			return true;

		return AirspaceEntry.Airspace.IsEquivalentTo(otherAlert.AirspaceEntry.Airspace);
	}
	public override int GetHashCode()
	{
		return AirspaceEntry.Airspace.GetHashCode();
	}


	/// <summary>
	/// Fills the severity tables once. Any type not configured here keeps the default AlertSeverity
	/// value for every rating.
	/// </summary>
	static AirspaceAlert()
	{
		_descriptionText = new();
		s_AirspaceAlerts = new DistanceBasedAlerts[9];

		// Example: ClassB gets Warning at VeryClose and Close, and Inform from Medium out to
		// VeryFar.
		_ConfigureAirspace(AirspaceType.ClassB,     AlertSeverity.Warning, new AlertTransition(DistanceRating.Medium, AlertSeverity.Inform));
		_ConfigureAirspace(AirspaceType.ClassC,     AlertSeverity.Warning, new AlertTransition(DistanceRating.Medium, AlertSeverity.Inform));
		_ConfigureAirspace(AirspaceType.ClassD,     AlertSeverity.Inform);
		_ConfigureAirspace(AirspaceType.Restricted, AlertSeverity.Warning, new AlertTransition(DistanceRating.Medium, AlertSeverity.Inform));
		_ConfigureAirspace(AirspaceType.MOA,        AlertSeverity.Inform);
		_ConfigureAirspace(AirspaceType.TFR,        AlertSeverity.Warning, new AlertTransition(DistanceRating.Medium, AlertSeverity.Inform));
		_ConfigureAirspace(AirspaceType.TFRStadium, AlertSeverity.Warning, new AlertTransition(DistanceRating.Medium, AlertSeverity.Inform));
		_ConfigureAirspace(AirspaceType.OtherSUA,   AlertSeverity.Inform);
	}

	static void _ConfigureAirspace(AirspaceType type, AlertSeverity worstSeverity, params AlertTransition[] transitions)
	{
		// Indexing the array gives the element itself rather than a copy, so Configure changes the
		// stored struct.
		s_AirspaceAlerts[(int)type].Configure(worstSeverity, transitions);
	}

	/// <summary>
	/// Severity for each distance rating within one airspace type.
	/// </summary>
	private struct DistanceBasedAlerts
	{
		public AlertSeverity VeryClose;
		public AlertSeverity Close;
		public AlertSeverity Medium;
		public AlertSeverity Far;
		public AlertSeverity VeryFar;

		/// <summary>
		/// The worst severity is written from VeryClose outwards. Each transition then overwrites
		/// from its own rating outwards, so the transitions must be given from closest to farthest.
		/// </summary>
		public void Configure(AlertSeverity worstSeverity, params AlertTransition[] transitions)
		{
			_SetSeverities(worstSeverity, DistanceRating.VeryClose);
			foreach (var transition in transitions)
				_SetSeverities(transition.ReducedSeverity, transition.DistanceRating);
		}

		//	Sets the severity from the given rating outwards to VeryFar.
		void _SetSeverities(AlertSeverity severity, DistanceRating startRating)
		{
			// Falls through from VeryFar inwards and stops after writing startRating. Every rating
			// at or beyond startRating is set.
			VeryFar = severity;
			if (startRating == DistanceRating.VeryFar)
				return;

			Far = severity;
			if (startRating == DistanceRating.Far)
				return;

			Medium = severity;
			if (startRating == DistanceRating.Medium)
				return;

			Close = severity;
			if (startRating == DistanceRating.Close)
				return;

			VeryClose = severity;
		}

		public AlertSeverity this[DistanceRating distRating]
		{
			get
			{
				switch (distRating)
				{
					// None is treated as farthest. An undefined rating is logged and answered with
					// VeryClose, the strictest entry.
					case DistanceRating.None:		return VeryFar;
					case DistanceRating.VeryClose:	return VeryClose;
					case DistanceRating.Close:		return Close;
					case DistanceRating.Medium:		return Medium;
					case DistanceRating.Far:		return Far;
					case DistanceRating.VeryFar:	return VeryFar;
					default:
						Log.Error("DistanceBaseAlets.this[index] - invalid Index: {0}", (int)distRating);
						return VeryClose;
				}
			}
		}
	}

	private struct AlertTransition
	{
		public DistanceRating DistanceRating;
		public AlertSeverity  ReducedSeverity;

		public AlertTransition(DistanceRating distRating, AlertSeverity reducedSeverity)
		{
			DistanceRating = distRating;
			ReducedSeverity = reducedSeverity;
		}
	}


	/// <summary>
	/// A cluster of member alerts whose airspaces share a ComparableName. Its Item is null, and its
	/// Distance, ETA and header come from MainAlert.
	/// </summary>
	public class Group : Alert
	{
		public AirspaceAlert MainAlert { get; private set; }
		public AirspaceQuery.AirspaceEntry MainAirspace => MainAlert.AirspaceEntry;
		public string AirspaceBasename {get; private set;}

		/// <summary>
		/// Disabled when there is no main alert. Otherwise the warning mode comes from the settings
		/// for the main airspace's type.
		/// </summary>
		public override WarningMode GetVisualResponse => (MainAlert == null) ? WarningMode.Disabled : CurrentState.Settings.GetWarningModeForAirspaceType(MainAlert.AirspaceEntry.AirspaceType);

		public AirspaceQuery.AirspaceEntry AirspaceEntry { get; private set; }
		public bool IsInside { get; private set; }

		/// <summary>
		/// Kept with MainAlert first, once _FindMainAlert has run. New members are sorted by
		/// distance.
		/// </summary>
		public List<AirspaceAlert> MemberAlerts;

		/// <summary>
		/// The application time before which stale members are hidden from the detailed text.
		/// </summary>
		Time _staleTimeThreshold;
		StringBuilder _detailedText = new();


		/// <summary>
		/// The order matters. UpdateETA needs MainAlert, and _InheritInhibitionTime needs
		/// AirspaceBasename and the member list.
		/// </summary>
		public Group( AirspaceAlert firstAlert ) : base(null, lorriRo.Alerting.AlertType.RestrictedAirspace)
		{
			firstAlert.GroupOwner = this;
			MainAlert = firstAlert;					//	Just do this once, so the class caching doesn't create endless extra objects.
			MemberAlerts = new();
			MemberAlerts.Add(firstAlert);
			UpdateETA();
			AirspaceBasename = _GetAirspaceBaseName(firstAlert);
			// Restores an unexpired inhibition that an earlier group with the same name recorded.
			_InheritInhibitionTime();
		}

		public override string ToString() => "AirspaceGroup[" + MainAlert.Distance.ToStringNM(2) + ", " + MainAlert.AirspaceEntry.Airspace.Name + ", Cnt=" + MemberAlerts.Count + "]";

		public void UpdateETA()
		{
			Distance = MainAlert.Distance;
			ETA = MainAlert.ETA;
		}

		public void OnMemberActive(AirspaceAlert alert, Time timeBeforeActivation)
		{
			OnActive(timeBeforeActivation);		//	If multiple members, this will be redundant, but it assures that when we have members - our OWN <Active> state reflects that!
		}

		/// <summary>
		/// Picks a new main alert if needed. The group becomes stale only when every member is
		/// stale.
		/// </summary>
		public void OnMemberStale(AirspaceAlert alert)
		{
			_OnMemberInactive(alert);

			foreach (var child in MemberAlerts)
				if (!child.IsStale)
					return;

			OnStale(); // only called if all members are stale.
		}

		/// <summary>
		/// Detaches the member before re-choosing the main alert, so it can't be picked again. An
		/// empty group drops itself.
		/// </summary>
		public void OnMemberDropped(AirspaceAlert alert)
		{
			MemberAlerts.Remove(alert);
			alert.GroupOwner = null;

			_OnMemberInactive(alert);

			if (MemberAlerts.Count == 0)
				OnDropped("MemberDropped");
		}
		/// <summary>
		/// Only the main alert's changes affect the group's Distance and ETA.
		/// </summary>
		public void OnMemberUpdated(AirspaceAlert alert)
		{
			if (alert == MainAlert)
				UpdateETA();
		}

		void _OnMemberInactive(AirspaceAlert alert)
		{
			if (alert == MainAlert)
				_FindMainAlert();
		}



		string _GetAirspaceBaseName(AirspaceAlert alert) => alert.AirspaceEntry.Airspace.ComparableName;

		/// <summary>
		/// Accepts only alerts with the same base name. A member with an equivalent item is a
		/// duplicate and is rejected. A false result lets GroupUpdater keep searching and create a
		/// new group.
		/// </summary>
		public bool ProcessNewAlert(AirspaceAlert newAlert)
		{
			if (_GetAirspaceBaseName(newAlert) == AirspaceBasename)
			{
				foreach (var alert in MemberAlerts)
				{
					if (alert.Item.IsEquivalentTo(newAlert.Item))
						return false;					//	Ignore duplicates.
				}
				// The owner is set before insertion, so lifecycle events from the new member
				// already reach this group.
				newAlert.GroupOwner = this;
				_InsertNewMember(newAlert);
				_FindMainAlert();
				return true;
			}

			return false;
		}

		/// <summary>
		/// The group takes the highest severity among its members, stale ones included. An empty
		/// group stays at Ignore.
		/// </summary>
		protected override AlertSeverity OnDetermineSeverity( ref int priorityBoost)
		{
			var highest = AlertSeverity.Ignore;
			foreach (var alert in MemberAlerts)
			{
				if (alert.Severity > highest)
					highest = alert.Severity;
			}
			return highest;
		}

		public override string GetHeaderText()
		{
			return MainAlert.GetHeaderText();
		}

		/// <summary>
		/// Renders every visible member as a header plus a description, numbered when there are
		/// several. It asks GroupUpdater to drop the group when nothing could be shown.
		/// </summary>
		protected override string _GetDetailedText()
		{
			// A stale main alert, or one already passed while outside, is replaced before
			// rendering so the first entry is the most relevant.
			if (MainAlert.IsStale ||
				(MainAlert.Distance._QuarterFeet < 0 && !MainAlert.IsInside))
			{
				_FindMainAlert();
			}

			_detailedText.Length = 0;
			
			//	Don't show stale alerts, unless
			// ... WE are stale too.
			//	or
			// ... we saw this WHILE we were alive!
			if ((object)Alert.LastAlertQueriedForDetailedText != this)
			{
				// On the first query of this group, stale members become hidden from now on.
				_staleTimeThreshold = Time.ApplicationTime;
			}
			else if (! IsStale)
			{
				// While the group stays queried and live, the threshold is raised to at most 10 s
				// ago. Example: first query at t=100 s, a member last active at 105 s. At 108 s
				// the threshold stays 100, so the member shows as OLD. At 120 s it rises to 110,
				// so the member is hidden.
				var tenSec = Time.FromMilliseconds(Time.ApplicationTime.Milliseconds - 10000);
				if (_staleTimeThreshold < tenSec)				//	Keep stale alerts around for a while.
					_staleTimeThreshold = tenSec;
			}

			var count = 1;
			for (int i=0; i<MemberAlerts.Count; i++)
			{
				AirspaceAlert alert = MemberAlerts[i];

				string staleText = "";
				if (alert.IsStale)
				{
					// A stale group shows all of its members, since none would be visible
					// otherwise.
					if (! IsStale && alert.LastActiveTime < _staleTimeThreshold)
						continue;

					staleText = "<OLD>";
				}

				if (MemberAlerts.Count > 1)
					_detailedText.AppendLine("[" + count + "] " + staleText + alert.GetHeaderText());
				else
					_detailedText.AppendLine(staleText + alert.GetHeaderText());

				_detailedText.Append(alert.GetDescriptionText("      "));
				count++;
			}

			//	We couldn't generate any text to show.
			if (count == 1)
			{
				// The count is still 1 only if every member was skipped.
				AirspaceAlert.GroupUpdater.Instance.DropAlert("NoMembersToShow", this);
			}

			return _detailedText.ToString();
		}

		void _InsertNewMember(AirspaceAlert newAlert)
		{
			MemberAlerts.Add(newAlert);
			// Sorting by raw quarter-feet puts passed members (negative distances) first, so
			// _FindMainAlert must still choose.
			MemberAlerts.Sort(_CompareAirspaceDistances);
		}

		int _CompareAirspaceDistances(AirspaceAlert first, AirspaceAlert second)
		{
			var firstDist = first.Distance;
			return firstDist._QuarterFeet.CompareTo(second.Distance._QuarterFeet);
		}

		/// <summary>
		/// Picks the nearest non-stale member that is ahead or inside, and stops at the first
		/// inside one. If none qualifies, it keeps the head of the list. The pick is moved to the
		/// front.
		/// </summary>
		void _FindMainAlert()
		{
			AirspaceAlert candidate = null;
			Distance shortest = Distance.MaxValue;
			foreach (var alert in MemberAlerts)
			{
				if (alert.IsStale)
					continue;

				if (alert.Distance < shortest)
				{
					// Passed members are skipped unless the aircraft is still inside their
					// airspace.
					if (alert.Distance.Feet >= 0 || alert.IsInside)
					{
						candidate = alert;
						shortest = alert.Distance;
						if (alert.IsInside)
							break;						//	We're 'inside', that's TEHE closest criteria!
					}
				}
			}

			if (MemberAlerts.Count > 0)
			{
				if (candidate == null)
					candidate = MemberAlerts[0];

				MainAlert = candidate;
				if (candidate != MemberAlerts[0])
				{
					MemberAlerts.Remove(candidate);
					MemberAlerts.Insert(0, candidate);		//	make sure it is FIRST in list.
				}
			}
		}

		//	Inhibition time stuff.  Preserving the in the cluster, not the individual alerts.
		//
		//	Keep associated list of previously inhibited infromation
		//	When we go back to OnGround, clear the list.
		//
		static Dictionary<string,InhibitRecord> s_InhibitionRecords = new();

		static Group()
		{
			// Subscribes once per process, when the Group type is first used.
			FlightPhaseManager.Instance.CurrentPhaseChanged += Instance_CurrentPhaseChanged;
		}

		private static void Instance_CurrentPhaseChanged(FlightPhase prev, FlightPhase curr)
		{
			// Clearing is delayed by 10 s and then checked again by _ClearInhibitions, so a brief
			// OnGround reading does not wipe the records.
			if (curr == FlightPhase.OnGround)
				Platform.Instance.ExecuteDelayedAction( Time.FromSeconds(10), _ClearInhibitions);
		}

		private static void _ClearInhibitions()
		{
			if (FlightPhaseManager.Instance.CurrentPhase <= FlightPhase.AtBlocks)	// Need to double check - that we're really on the ground no matter what.
				s_InhibitionRecords.Clear();
		}

		/// <summary>
		/// Replaces this name's record with the current expiration and highest level. Nothing is
		/// stored once the group is no longer inhibited.
		/// </summary>
		void _RecordInhibitionTime()
		{
			var id = AirspaceBasename;
			s_InhibitionRecords.Remove(id);							//	remove the old time - if it isn't stale.

			if (IsInhibited)										//	if we're still inhibited, add a new record.
			{
				var record = new InhibitRecord()
				{
					HighestSeverity = HighestInhibitionLevel,
					Expiration = InhibitionExpiration
				};
				s_InhibitionRecords.Add(id, record);
			}
		}
		void _InheritInhibitionTime()
		{
			var id = AirspaceBasename;
			if (s_InhibitionRecords.TryGetValue(id, out InhibitRecord record))
			{
				// Copies an unexpired record onto the group and its current members. An expired
				// record is deleted instead.
				if (Time.ApplicationTime < record.Expiration)		//	and stale inheritance will be mooted the next time we try to force cancelling.  No complexity here.
				{
					_inhibitionExpiration = record.Expiration;
					HighestInhibitionLevel = record.HighestSeverity;
					foreach (var alert in MemberAlerts)
					{
						alert._inhibitionExpiration = record.Expiration;
						alert.HighestInhibitionLevel = record.HighestSeverity;
					}
				}
				else
				{
					s_InhibitionRecords.Remove(id);
				}
			}
		}
		/// <summary>
		/// Runs before the base handler, so the record matches the new expiration.
		/// </summary>
		protected override void OnInhibitionExpirationChanged()
		{
			_RecordInhibitionTime();
			base.OnInhibitionExpirationChanged();
		}

		public struct AlertParameters
		{
			public Distance DistancePerUnit;
			public Time     TimePerUnit;
		}

		private struct InhibitRecord
		{
			public AlertSeverity HighestSeverity;
			public Time Expiration;
		}
	}

	/// <summary>
	/// The single group-level updater. Its active and inhibited lists hold only Groups, which are
	/// built by OnMemberAlertCreated rather than by the base creation path.
	/// </summary>
	public class GroupUpdater : AlertUpdater
	{
		readonly GPS _gps;
		readonly RouteData_CurrentProjection _routeData;
		AirspaceAlert.Updater _airspaceUpdater;

		// static for external listeners to grab...  internal non-static for simplicity.
		public static GroupUpdater Instance { get; private set; }

		public GroupUpdater( GPS gps, RouteData_CurrentProjection routeData ) :
								base(lorriRo.Alerting.AlertType.RestrictedAirspace)	// not used.
		{
			// Exposes the latest instance for Group._GetDetailedText to drop empty groups.
			Instance = this;
			_gps = gps;
			_routeData = routeData;
			_airspaceUpdater = new AirspaceAlert.Updater(this, gps, routeData );
		}

		/// <summary>
		/// Both overrides throw, because groups never come from ProcessAlertItem here.
		/// </summary>
		protected override Alert CreateNewAlert(object activeAlertItem, object context)
		{
			throw new Exception("ObstructionAlert.ClusterUpdater.CreateNewAlert() - should NEVER be called: " + activeAlertItem);
		}

		protected override void UpdateAlert(Alert baseAlert, IEquivalence alertItem, object context)
		{
			throw new Exception("ObstructionAlert.ClusterUpdater.UpdateAlert() - should NEVER be called: " + baseAlert);
		}

		/// <summary>
		/// Active groups are tried first, then inhibited ones. An inhibited group that takes the
		/// alert is made active again. If no group takes it, a new group is created.
		/// </summary>
		public void OnMemberAlertCreated( AirspaceAlert newAlert )
		{
			for (int i=0; i<ActiveAlerts.Count; i++)
			{
				var group = ActiveAlerts[i] as Group;
				if (group.ProcessNewAlert(newAlert))
					return;															//	We found a suitable group for this new alert, so return.
			}

			for (int i=0; i<InhibitedAlerts.Count; i++)
			{
				var group = InhibitedAlerts[i] as Group;
				if (group.ProcessNewAlert(newAlert))
				{
					AddActiveAlert(group);											//	Add an un-inhibited group!
					return;															//	We found a suitable group for this new alert, so return.
				}
			}

			var newGroup = new Group(newAlert);
			AddActiveAlert(newGroup);												//	Basename wasn't included, so create a new group.
		}

		protected override void UpdateActiveAlerts()
		{
			// Member alerts are refreshed first, so the severities computed next read current
			// distances.
			_airspaceUpdater.Update();

			foreach (var alert in ActiveAlerts)
				alert.DetermineSeverity();
		}
	}

	/// <summary>
	/// Creates and refreshes one AirspaceAlert per qualifying route entry, reporting each to the
	/// parent GroupUpdater.
	/// </summary>
	public class Updater : AlertUpdater
	{
		readonly GPS _gps;
		readonly RouteData_CurrentProjection _routeData;

		public AirspaceAlert.GroupUpdater _parentUpdater;

		public Updater( AirspaceAlert.GroupUpdater parentUpdater, GPS gps, RouteData_CurrentProjection routeData ) :
				base(lorriRo.Alerting.AlertType.RestrictedAirspace)
		{
			_parentUpdater = parentUpdater;
			_gps = gps;
			_routeData = routeData;
		}

		protected override Alert CreateNewAlert(object activeAlertItem, object context)
		{
			var entry = activeAlertItem as AirspaceQuery.AirspaceEntry;
			// Here the context must be AirspaceAlert.AlertParameters. Any other type fails the
			// cast.
			var parameters = (AlertParameters)context;

			var newAlert = new AirspaceAlert(entry, _routeData, parameters);
			// The group is attached before the base class stores the alert.
			_parentUpdater.OnMemberAlertCreated(newAlert);
			return newAlert;
		}

		/// <summary>
		/// Swaps in the latest entry, which carries the newly chosen intersection, then recomputes
		/// Distance and ETA and lets the group mirror them.
		/// </summary>
		protected override void UpdateAlert(Alert baseAlert, IEquivalence alertItem, object context)
		{
			(baseAlert as AirspaceAlert).AirspaceEntry = (AirspaceQuery.AirspaceEntry)alertItem;
			var alert = baseAlert as AirspaceAlert;
			var parameters = (AlertParameters)context;

			alert.UpdateETA(parameters, _routeData);
			alert.GroupOwner?.OnMemberUpdated(alert);
		}

		/// <summary>
		/// With time-based alerts and a known ground speed, the look-ahead is hours times knots.
		/// Example: 6 minutes (0.1 h) at 120 kt gives 12 NM. Otherwise it is the fixed NM setting.
		/// </summary>
		Distance GetDistanceToLookAhead()
		{
			Distance distToLookAheadRaw;

			var groundSpeed = _gps.Speed;
			if (CurrentState.Settings.UseTimeForAirspaceDistanceAlert &&
				groundSpeed.HasValue)
			{
				var lookAheadTimeSpan = CurrentState.Settings.AirspaceAlertDistanceTime;
				distToLookAheadRaw = Distance.FromNauticalMiles(lookAheadTimeSpan.TotalHours * groundSpeed.Value.Knots);
			}
			else																// Settings - warn when NM distance to airspace is this value
			{
				distToLookAheadRaw = Distance.FromNauticalMiles(CurrentState.Settings.AirspaceAlertDistanceNauticalMiles);
			}

			return distToLookAheadRaw;
		}

		/// <summary>
		/// Finds airspaces the projected route enters within the look-ahead distance and the
		/// altitude band, and feeds them to ProcessAlertItem with the unit conversion factors.
		/// </summary>
		protected override void UpdateActiveAlerts()
		{
			//	There are no Airspace warnings when you're not flying.
			if ((FlightPhaseManager.Instance.CurrentPhase <= FlightPhase.AtBlocks) ||	// not flying, and<- includes OnGround, OnGround_BoardingPass, AtBlocks
				FlightPhaseManager.Instance.Logic.IsInsideCurrentAirportZone)			// OR we are landing (and inside the Airport Zone <- will be part of up
			{
				// On the ground, at blocks, or inside the airport zone, every alert goes stale and
				// the list is emptied before returning.
				if (HasActiveAlerts)
				{
					foreach (var alert in ActiveAlerts)
						alert.OnStale();

					ActiveAlerts.Clear();		// INEFFICIENT: save for next step.
				}
				return;																	// Important to bail out here.
			}

			var distanceCovered = _routeData.DistanceCovered;
			// DistanceCovered is the divisor of the look-ahead ratio below, so a non-positive
			// value stops the update.
			if (distanceCovered.Feet <= 0)
			{
				Log.Error("AirspaceFinder.FindAll() - failed.  RouteData.DistanceCovered is Zero!");
				return;
			}

			var airplaneAltitude = CurrentState.AviationMap.AirplaneAltitude;

			var altitudeBuffer = CurrentState.Settings.AirspaceAlertAltititudeBufferFeet;

			// The band runs from altitude minus buffer (highThreshold) to altitude plus buffer
			// (lowThreshold). Example: 5,000 ft with a 500 ft buffer gives 4,500 to 5,500 ft.
			var highThreshold = airplaneAltitude - Altitude.FromFeet(altitudeBuffer);
			var lowThreshold  = airplaneAltitude + Altitude.FromFeet(altitudeBuffer);

			var distToLookAhead = GetDistanceToLookAhead();    // distance (miles)

			//	alertDistanceRatio indicates when CurrentProjection dips into an Airspace
			//  nearThresholdUnits indicates when we're too close.
			IntegerFloats.Scalar10 alertDistanceRatio = new() { Value = distToLookAhead.FeetDouble / _routeData.DistanceCovered.Feet };
			// Normalized position of the aircraft on the route. Entries at or before it count as
			// already reached.
			var nearThresholdUnits = _routeData.BackwardPaddingNormalizedOffset._Units;

			// The ratio is measured from the aircraft's position, so the padding is added, then
			// the result is clamped to 0..1024. Example: 10 NM over a 100 NM route is about 102
			// units; with 51 units of padding it becomes 153.
			alertDistanceRatio._Units += nearThresholdUnits;	// remove the 5% from both the distance and the calculation for the sake of uniformity.
			alertDistanceRatio._Units = MathUtil.Clamp(alertDistanceRatio._Units, 0, 1024);

			var timePerUnit = _routeData.TimePerDistanceUnit;
			var distPerUnit = _routeData.DistancePerUnit;

			var parameters = new AlertParameters()
			{
				DistancePerUnit = distPerUnit,
				TimePerUnit = timePerUnit
			};

			Lock.Execute(_routeData.Airspaces.Lock, "AirspacesAlert.Update", () =>
			{
				foreach (var entry in _routeData.Airspaces.List)
				{
					// Airspaces with an AGL floor or ceiling depend on terrain, so they get the
					// per-sample check in _IsInsideAltitude.
					bool isAltitudeBased =
						(entry.HighAltitudeType == Airspace.AltitudeType.SpecifiedInFeetAGL) ||
						(entry.LowAltitudeType == Airspace.AltitudeType.SpecifiedInFeetAGL);

					bool isLowerAglBase =
						(entry.LowAltitudeType == Airspace.AltitudeType.SpecifiedInFeetAGL) &&
						(entry.LowAltitude.Feet >= 50);

					bool isShowable = false;
					// Reset on every pass, so UpdateETA uses index 0 unless a later crossing is
					// chosen below.
					entry.FirstIntersectionIndex = 0;			// Airspaces crossed over our flight path multiple times will have multiple intersections.

					for (int i=0; i<entry.Intersections.Count; i++)
					{
						var intersection = entry.Intersections[i];
						// The crossing qualifies if it does not end before the aircraft, and it
						// either has already started or starts within the look-ahead.
						if (intersection.NormalizedExitDistance._Units >= nearThresholdUnits)				//	Basic intersection check
						{																						// .. we haven't sheen it.. 
							if (intersection.NormalizedEntryDistance._Units <= nearThresholdUnits)
							{
								isShowable = true;
							}																				// ... inside the threshold distance
							else
							{
								if (intersection.NormalizedEntryDistance._Units < alertDistanceRatio._Units)
									isShowable = true;														// ... inside look-ahead distance
							}
						}

						if (isShowable)		// We need to check if it's high enough - NOW it may be inside our "look-ahead threshold.."  but we could already be above it.
						{
							// The altitude check may fail and clear isShowable, letting the loop
							// try the next crossing. It may also move the entry distance forward.
							if (isAltitudeBased)
								isShowable = _IsInsideAltitude(entry, ref intersection, alertDistanceRatio, highThreshold, lowThreshold, isLowerAglBase);

							if (isShowable)
							{
								// The intersection is a struct copy, so the revised entry distance
								// must be written back into the list.
								entry.Intersections[i] = intersection;		//	capture changes to intersection!  NOTE: the compiler won't allow this inside _IsInsudeAltitude.
								entry.FirstIntersectionIndex = i;			//	it is the first CLOSEST intersection to the plane (not the port).
								break;
							}
						}
					}

					// _shouldBeShown == IN NEARBY AIRSPACE, ALTITUDE DOESN'T MATTER.
					// 		At this point - we are "near an airspace" - potentially flying directly into it - 
					// we'll check _showAnywayBecauseTooLow (IsWithinAltitude) to further refine:  "Will we??"
					if (isShowable) 
					{
						bool isWithinAltitude = false;
						if (isAltitudeBased)
						{
							isWithinAltitude = true;
						}
						else
						{
							// For MSL-only airspaces, the altitude band must overlap the
							// airspace's floor-to-MaxMSL range.
							isWithinAltitude = (highThreshold.Feet <= entry.MaxMSL.Feet &&
												lowThreshold.Feet >= entry.LowAltitude.Feet);
						}

						if (isWithinAltitude)
						{
							bool show = true;
							// A TFR is alerted only while it is active now.
							if (entry.AirspaceType == AirspaceType.TFR)
							{
								var tfr = entry.Airspace as Airspace.TFR;
								if (tfr != null)
									show = tfr.IsActiveNow;
							}
							if (show)
							{
								// The result may be null, in which case no flag is set.
								var alert = ProcessAlertItem(entry, parameters) as AirspaceAlert;
								if (alert != null)
								{
									bool isAboveOrBelow = false;
									if (! isAltitudeBased)
									{
										// A 100 ft margin outside the vertical limits marks the
										// airspace as above or below. Inside it horizontally, the
										// header then reads NEAR rather than INSIDE.
										var aboveThreshold = airplaneAltitude - Altitude.FromFeet(100);
										var belowThreshold = airplaneAltitude + Altitude.FromFeet(100);

										isAboveOrBelow = (aboveThreshold.Feet > entry.MaxMSL.Feet) ||
														 (belowThreshold.Feet < entry.LowAltitude.Feet);
									}
									alert.IsAboveOrBelow = isAboveOrBelow;
								}
							}
						}
					}
				}
			}, 300);
		}

		//	Do full examination to determine if we are within the Min/Max Altitude... 
		bool _IsInsideAltitude( AirspaceQuery.AirspaceEntry entry, ref AirspaceQuery.AirspaceEntry.IntersectionDistancePair intersection,  
								IntegerFloats.Scalar10 alertDistanceRatio, Altitude highThreshold, Altitude lowThreshold,
								bool isLowerBoundAglBased )
		{
			// Maps the crossing, clamped to the aircraft-to-look-ahead window, onto the route's
			// elevation samples. It finds the first sample where an AGL limit puts the band inside
			// the airspace and moves the entry distance there.
			var maxIndex = _routeData.Elevations.MaxElevations.Length - 1;
			var nearThresholdUnits = _routeData.BackwardPaddingNormalizedOffset._Units;

			var validDistance = intersection.NormalizedEntryDistance; 
			// Clamping keeps the scan inside the relevant part of the route, whatever the true
			// entry and exit points.
			validDistance._Units = MathUtil.Clamp(validDistance._Units, nearThresholdUnits, alertDistanceRatio._Units);
			var validExit = intersection.NormalizedExitDistance;
			validExit._Units = MathUtil.Clamp(validExit._Units, nearThresholdUnits, alertDistanceRatio._Units);

			// Adding 512 before shifting by 10 rounds to the nearest sample. Example: maxIndex 99
			// with entry 256 gives 25, and exit 512 gives 50.
			var minIndex = (validDistance._Units * maxIndex + 512) >> 10;
			var maxMidIndex = (validExit._Units * maxIndex + 512) >> 10;

			if (maxMidIndex <= minIndex)
				return false;													// Wasn't inside relevant portion of the route.
		
			bool isHighAltitudeSpecifiedInFeetAGL = (entry.HighAltitudeType == Airspace.AltitudeType.SpecifiedInFeetAGL);
			bool isLowAltitudeSpecifiedInFeetAGL = (entry.LowAltitudeType == Airspace.AltitudeType.SpecifiedInFeetAGL);

			// Fixed MSL limits are checked once here, without reference to terrain.
			if (!isHighAltitudeSpecifiedInFeetAGL)
			{
				if (highThreshold.Feet > entry.MaxMSL.Feet)
					return false;
			}
			if (!isLowAltitudeSpecifiedInFeetAGL)
			{
				if (lowThreshold.Feet < entry.LowAltitude.Feet)
					return false;
			}

			//	For AGL based, we subtract the elevations array, and do check against "0"... 
			short maxHighThreshold = (short)(isHighAltitudeSpecifiedInFeetAGL ? (highThreshold.Feet - entry.HighAltitude.Feet) : 0);
			// The ceiling is above the band's lower edge only where elevation is at least altitude
			// minus buffer minus the AGL ceiling. The floor is below the band's upper edge only
			// where elevation is at most altitude plus buffer minus the AGL floor.
			short minLowThreshold  = (short)(isLowAltitudeSpecifiedInFeetAGL ? (lowThreshold.Feet - entry.LowAltitude.Feet) : 0);

			//	Confirm intersection points woud put us in the section in the path.
			int intersectionIndex = -1;
			// The first sample meeting both AGL conditions wins.
			for (int i=minIndex; i<=maxMidIndex; i++)
			{
				var highElevationForIndex = _routeData.Elevations.MaxElevations[i];

				if (isHighAltitudeSpecifiedInFeetAGL && (highElevationForIndex < maxHighThreshold))
					continue;	// out of bounds

				if (isLowAltitudeSpecifiedInFeetAGL && (highElevationForIndex > minLowThreshold))
					continue;	// out of bounds

				intersectionIndex = i;						//	Found a valid intersection index in the seuqence of points in this air space.
				break;
			}

			//	Now, we revise the "first intersection" to the first point that is "appropriate altitude" 
			if (intersectionIndex >= 0)
			{
				IntegerFloats.Scalar10 minEntryDistance = new IntegerFloats.Scalar10();	// One of the shortest possible amount of distance we could travel to be not-too-far away from the airspace.
				// Route units per sample step, scaled by 1024 to keep the fraction. Example:
				// (512−256)·1024/25 = 10,485.
				minEntryDistance._Units = (1024 * (validExit._Units - validDistance._Units) / (maxMidIndex - minIndex));

				// Addition binds before the shift, so this rounds to the nearest unit. Example: 5
				// steps gives (52,425+512)>>10 = 51, so the entry moves from 256 to 307.
				var offsetIntoEntry = (intersectionIndex - minIndex) * minEntryDistance._Units + 512 >> 10;
				validDistance._Units += offsetIntoEntry;

				// The intersection is passed by ref, so the caller's copy receives the revised
				// entry. The caller then stores it back.
				intersection.NormalizedEntryDistance = validDistance;
				return true;
			}
			else
			{
				return false;				//	Wasn't inside the valid intersection, inside the height middie of the airspace zone.
			}
		}


	}
}
