namespace lorriRo
{
	/// <summary>
	/// The outcome of a failed Real Plan search kept for the user: the reason the last attempt
	/// gave, shown in a message box once every complexity level has been tried.
	/// </summary>
	internal class RealPlanFailure
	{
		/// <summary>The reason the search gave for failing.</summary>
		public string errMsg;

		/// <summary>Tells the user the route could not be optimized, and why.</summary>
		public void ShowMessage()
		{
			string reason = string.IsNullOrEmpty(errMsg) ? "No route was found." : errMsg;
			iMessageBox.ShowModal(null, "Failed to Optimize Path:\n\n" + reason, "Real Plan");
		}
	}
}
