using System;

namespace lorriRo
{
	/// <summary>
	/// A weather briefing obtained for a filed plan, in either form (FlightPlan.Briefing as text
	/// sections, FlightPlan.PDFBriefing as a PDF).
	/// </summary>
	public interface IBriefing
	{
		/// <summary>The plan data the briefing was made for.</summary>
		FlightPlan.FiledData Basis { get; }
		DateTime TimeStampUTC { get; }
		bool IsPDF { get; }
		TimeSpan GetAge();
	}
}
