
/*
 * Keeps a fixed table that pairs state and territory names with their two-letter codes, and a
 * lookup that turns a code back into its entry. StateCode is a small value struct whose display
 * text is the code, a dash and the name. ToString returns that same text, so any list that shows
 * entries shows them this way. The lookup scans the table in order and compares codes exactly. A
 * code it cannot match is logged as a warning and handed back as an entry whose name and code are
 * both that code.
 */
namespace lorriRo.Updating
{
    class StateDefs
    {
        internal struct StateCode
        {
            public string Code;
            public string Name;
            /// <summary>
            /// Arguments come name first and then code, the reverse of the field order; every table
            /// entry below follows this order.
            /// </summary>
            public StateCode(string name, string code)
            {
                Code = code;
                Name = name;
            }
            /// <summary>
            /// For Code "AK" and Name "Alaska" this yields "AK - Alaska".
            /// </summary>
            public string CombinedDisplayName { get { return Code + " - " + Name; } }

            public override string ToString()
            {
                return CombinedDisplayName;
            }
        }

        /// <summary>
        /// Entries are ordered by name rather than by code, so the lookup cannot rely on code order
        /// and checks each entry until one matches.
        /// </summary>
        public static StateCode[] StateCodeToNameMapping = new StateDefs.StateCode[] {
            new StateCode("Alabama", "AL"),
            new StateCode("Alaska", "AK"),
            new StateCode("Arizona", "AZ"),
            new StateCode("Arkansas", "AR"),
            new StateCode("California", "CA"),
            new StateCode("Colorado", "CO"),
            new StateCode("Connecticut", "CT"),
            new StateCode("Delaware", "DE"),
            new StateCode("District of Columbia", "DC"),
            new StateCode("Florida", "FL"),
            new StateCode("Georgia", "GA"),
            new StateCode("Hawaii", "HI"),
            new StateCode("Idaho", "ID"),
            new StateCode("Illinois", "IL"),
            new StateCode("Indiana", "IN"),
            new StateCode("Iowa", "IA"),
            new StateCode("Kansas", "KS"),
            new StateCode("Kentucky", "KY"),
            new StateCode("Louisiana", "LA"),
            new StateCode("Maine", "ME"),
            new StateCode("Maryland", "MD"),
            new StateCode("Massachusetts", "MA"),
            new StateCode("Michigan", "MI"),
            new StateCode("Minnesota", "MN"),
            new StateCode("Mississippi", "MS"),
            new StateCode("Missouri", "MO"),
            new StateCode("Montana", "MT"),
            new StateCode("Nebraska", "NE"),
            new StateCode("Nevada", "NV"),
            new StateCode("New Hampshire", "NH"),
            new StateCode("New Jersey", "NJ"),
            new StateCode("New Mexico", "NM"),
            new StateCode("New York", "NY"),
            new StateCode("North Carolina", "NC"),
            new StateCode("North Dakota", "ND"),
            new StateCode("Ohio", "OH"),
            new StateCode("Oklahoma", "OK"),
            new StateCode("Oregon", "OR"),
            new StateCode("Pacific Territories", "XX"),
            new StateCode("Pennsylvania", "PA"),
            new StateCode("Puerto Rico", "PR"),
            new StateCode("Rhode Island", "RI"),
            new StateCode("South Carolina", "SC"),
            new StateCode("South Dakota", "SD"),
            new StateCode("Tennessee", "TN"),
            new StateCode("Texas", "TX"),
            new StateCode("Utah", "UT"),
            new StateCode("Vermont", "VT"),
            new StateCode("Virgin Islands", "VI"),
            new StateCode("Virginia", "VA"),
            new StateCode("Washington", "WA"),
            new StateCode("West Virginia", "WV"),
            new StateCode("Wisconsin", "WI"),
            new StateCode("Wyoming", "WY")
        };

        public static StateCode FindStateNameDef(string stateCode)
        {
            foreach (StateCode code in StateDefs.StateCodeToNameMapping)
            {
                // String equality here is ordinal and case-sensitive, so "al" does not match "AL";
                // a null code matches no entry and falls through to the fallback below.
                if (stateCode == code.Code)
                {
                    return code;
                }
            }
            Log.Warn("FindStateNameDef() - not found: {0}", stateCode);
            // For "ZZ" the result shows as "ZZ - ZZ"; for null, both fields are null and the
            // display text is just " - ".
            return new StateCode(stateCode, stateCode); // Not found, return the string itself.
        }
    }
}
