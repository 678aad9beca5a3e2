using System;
using System.Collections.Generic;

namespace lorriRo
{

    //   ---------------------------------------------------------
    /// <summary>
    /// The selected aircraft color options, kept as abbreviations joined by the options delimiter.
    /// </summary>
    public class AircraftColorOptions
    {
        /// <summary>
        /// Each entry is "abbreviation|label" and selections are joined with "/", e.g. "V/P" is
        /// Violet and Purple.
        /// </summary>
        public static readonly StringOptionsDef OptionsDef = new StringOptionsDef( "Aircraft Colors", "/",
            new string[] {
                "A|Amber",   "B|Blue",    "BE|Beige",  "BK|Black",  "BR|Brown",
                "G|Green",   "GD|Gold",   "GY|Gray",   "M|Maroon",  "O|Orange",
                "P|Purple",  "PK|Pink",   "R|Red",     "S|Silver",  "T|Tan",
                "TQ|Turquoise", "V|Violet", "W|White",  "Y|Yellow"
            }
       );


        /// original concatenated list, separated by "/"
        public string Abbreviations {
            get { return _abbreviations; }
            set {
                // An unchanged string does not split the list again.
                if( _abbreviations == value)  return; 
                _abbreviations = value;
                // Keeps AbbreviationList in step; any other change to the list is lost on the next
                // set.
                OptionsDef.SplitAbbreviations( _abbreviations, AbbreviationList);
            }}

        string _abbreviations = "";


        /// <summary>
        /// List of the selected Abbreviations.
        /// Used as a list for fast checking of which options are selected. 
        /// </summary>
        public List<string>  AbbreviationList  {get; private set; } = new List<string>( 4);


        /// <param name="initAbbreviations">Concatenated selected options, in form "V/P"</param>
        public AircraftColorOptions( string  initAbbreviations= "")      {

            // A null argument becomes an empty string, so the setter always receives a string.
            Abbreviations = initAbbreviations  ??  "";
        }


        /// <returns>True if the option is selected (in-use).</returns>
        public bool  IsSelected( string abbrev) {
            return AbbreviationList.Contains( abbrev);
        }


        /// <summary>
        /// Add a new Abbreviation to the currently selected. 
        /// </summary>
        public void  AddAbbreviation( string abbrev)  {
            if( string.IsNullOrEmpty( Abbreviations)) { 
                Abbreviations = abbrev;
                return;
            } 
            // Duplicates are not checked, so adding an abbreviation already present lists it
            // twice.
            Abbreviations += OptionsDef.Delimiter + abbrev;
        }
    }
}
