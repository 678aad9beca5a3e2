namespace lorriRo.Licensing
{
	/// <summary>
	/// Licence server response code: the outcome of one request to the licence server.
	/// </summary>
	public enum LRC
	{
		Success = 0,
		OK = Success,
		Accepted = Success,
		/// <summary>The server answered and refused the request.</summary>
		Rejected = 1,
		/// <summary>The server could not be reached, or its answer could not be read.</summary>
		CommunicationsFailed = 2,
	}
}
