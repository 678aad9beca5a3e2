using System;

namespace lorriRo.Licensing
{
	/// <summary>
	/// struct SubscriptionDuration is basically just an int wrapper (number of months), except gives it a name to display and provides easy comparison.
	/// </summary>
	internal struct SubscriptionDuration
	{
		public readonly string DisplayName;
		public readonly int Months;

        /// <summary>
        /// Months 999 is the sentinel that ExtendEndDate checks to mean lifetime.
        /// </summary>
        public static readonly SubscriptionDuration Lifetime = new SubscriptionDuration("Lifetime", 999);
        public static readonly SubscriptionDuration OneYear = new SubscriptionDuration("1-Year", 12);
        public static readonly SubscriptionDuration ThreeMonths = new SubscriptionDuration("3-Months", 3);
        public static readonly SubscriptionDuration ThirtyDays = new SubscriptionDuration("30-Days", 1);
        public static readonly SubscriptionDuration SixtyDays = new SubscriptionDuration("60-Days", 2);
        public static readonly SubscriptionDuration Zero = new SubscriptionDuration("0-Days", 0);

        public SubscriptionDuration(string name, int months)
        {
            DisplayName = name;
            Months = months;
        }

        public override string ToString()
		{
			return DisplayName;
		}

		/// <summary>
		/// Returns a new end date. Lifetime stays lifetime, 1 month becomes 31 days, and other
		/// durations add calendar months plus 2 days of grace. Zero months still adds 2 days.
		/// </summary>
		public DateTime ExtendEndDate(DateTime endDate)
		{
            if (endDate == SubscriptionOption.LifetimeMagicDate)
                return endDate;

            if (Months == 999)      // so simple...
            {
                endDate = SubscriptionOption.LifetimeMagicDate;
                return endDate;
            }

            if (Months == 1)		// =30 days
			{
				endDate = endDate.AddDays(30);
				// The extra day covers time-zone and clock offsets so the user keeps roughly a
				// full 30 days.
				endDate = endDate.AddDays(1);	// give them maybe 6 full hours/or more if GMT offset? +25 hours, I actually see this, April 28, 2014, 7:11 a.m. MST --> Wed Apr 30 06:30:00 PDT 2014
			}
			else                    // 3 months or annual
			{
				endDate = endDate.AddMonths(Months);	//April 28, 2014, 7:11 a.m. MST --> Mon Jul 28 06:30:00 PDT 2014
				endDate = endDate.AddDays(2);			// add 2 days
			}
			return endDate;
		}

    }
}
