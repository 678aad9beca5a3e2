using System;
using System.IO;
using System.Xml.Serialization;

using lorriRo.Application;

namespace lorriRo
{
	public partial class FlightPlan
	{
		/// <summary>
		/// A weather briefing as the PDF the flight service returned. The PDF is kept as a file
		/// beside the filed plans; this record (serialised with the plan) names it.
		/// </summary>
		public class PDFBriefing : IBriefing
		{
			public DateTime TimeStampUTC { get; set; }
			public FiledData Basis { get; set; }
			public BriefingOptions Options { get; set; }
			/// <summary>Path of the PDF file.</summary>
			public string PdfPath { get; set; }

			[XmlIgnore]
			public bool IsPDF { get { return true; } }

			public TimeSpan GetAge()
			{
				return Time.UtcNow - TimeStampUTC;
			}

			/// <summary>
			/// Valid while younger than Briefing.ValidHours, its PDF is there, and it was made for
			/// a plan similar enough to this one.
			/// </summary>
			public bool IsValid(FiledPlan ffp)
			{
				return Basis != null && GetAge().TotalHours < Briefing.ValidHours
					&& !string.IsNullOrEmpty(PdfPath) && File.Exists(PdfPath)
					&& ffp.CheckBriefingSimilarity(Basis);
			}

			/// <summary>Hands the PDF to an app that shows PDFs.</summary>
			public void SharePDFFile(FiledPlan ffp)
			{
				if (string.IsNullOrEmpty(PdfPath) || !File.Exists(PdfPath))
				{
					Log.Error("PDFBriefing.SharePDFFile() - no PDF: {0}, {1}", PdfPath, ffp);
					return;
				}
				MainMenuController.SharePDFFile(PdfPath, "Briefing: " + ffp.DeparturePoint + "-" + ffp.Destination);
			}
		}
	}
}
