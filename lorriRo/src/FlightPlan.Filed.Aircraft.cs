
/*
 * Checks an aircraft tail number before a flight plan is briefed. HasValidAircraftIDForBriefing
 * takes the base part of the plan's ID and passes it to EnsureValidIDPattern, which validates it
 * and trims it if needed. The result picks one modal message: a rejection for an invalid ID, or a
 * notice when the ID was shortened. The method returns true only for a valid ID.
 */
namespace lorriRo
{
	public partial class FlightPlan
	{
		public partial class FiledPlan
		{
			public static partial class Aircraft
			{
				public static bool HasValidAircraftIDForBriefing(FiledPlan ffp, out string shortAircraftID)
				{
					string baseID = BaseAircraftID( ffp.AircraftID );
					// Tail numbers are cut to seven characters for briefing. The cut is always
					// seven, whatever maxLength is passed.
					shortAircraftID = EnsureValidIDPattern( baseID, 7, out bool didModify, out AircraftIDValidity validity );
					bool isValid = validity == AircraftIDValidity.Valid;
					// When the ID is invalid, shortAircraftID still holds the uncut base ID, and
					// only the rejection message is shown.
					if( !isValid )
					{
						ShowMessageBoxForInvalidAircraftID( "BRIEF", baseID, validity );
						return isValid;
					}
					if( didModify )
					{
						ShowMessageBoxForShorteningAircraftID( "BRIEF", baseID, shortAircraftID, MaxLengthForFiling );
					}
					return isValid;
				}

				public static string EnsureValidIDPattern(string aircraftID, int maxLength, out bool didModify, out AircraftIDValidity validity)
				{
					didModify = false;
					aircraftID = BaseAircraftID( aircraftID );
					int length = aircraftID.Length;
					// Validity is checked on the text before the first '.', and it needs at least
					// two characters.
					if( length < 2 )
					{
						validity = AircraftIDValidity.TooShort;
						return aircraftID;
					}
					// Length is checked before characters, so a one-character ID such as "?" is
					// reported as TooShort rather than WrongCharacters.
					if( !Utilities.OnlyAlphanumeric( aircraftID ) )
					{
						validity = AircraftIDValidity.WrongCharacters;
						return aircraftID;
					}
					validity = AircraftIDValidity.Valid;
					// Example: "N12345AB" has eight characters, so with maxLength 7 it gives
					// "N12345A" and sets didModify to true.
					if( length > maxLength )
					{
						didModify = true;
						return aircraftID.Substring( 0, 7 );
					}
					return aircraftID;
				}

				public static string BaseAircraftID(string aircraftID)
				{
					return Utilities.KeepUntil( aircraftID, ".", false, false );
				}

				private static void ShowMessageBoxForShorteningAircraftID(string purpose, string baseID, string shortAircraftID, int maxLength)
				{
					iMessageBox.ShowModal( (IForm) null,
						$"'{baseID}'  has been shortened to '{shortAircraftID}' so that we can '{purpose}' it.",
						"Limit Aircraft Tail Number Length" );
				}

				private static void ShowMessageBoxForInvalidAircraftID(string purpose, string baseID, AircraftIDValidity validity)
				{
					iMessageBox.ShowModal( (IForm) null,
						$"In order to '{purpose}' this Flight Plan, you must be using an " +
						"Aircraft Tail number with at least 2 letters/digits.\n\n" +
						$"Your current Tail number '{baseID}' is invalid.",
						"Invalid Aircraft Tail Number - Cannot '" + purpose + "'" );
				}
			}
		}
	}
}
