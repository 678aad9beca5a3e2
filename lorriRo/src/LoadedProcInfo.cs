namespace lorriRo
{
	/// <summary>
	/// What a flight plan remembers of a procedure loaded from a plate: the procedure and path
	/// chosen on it (by id, and once found, the procedure itself) and a custom path, if any.
	/// </summary>
	public class LoadedProcInfo
	{
		public Charts.FileSet Plate { get; set; }
		public string ProcedureID { get; set; }
		public string PathID { get; set; }
		public string CustomPath { get; set; }
		public ArincDB.IProcedure Procedure { get; set; }
	}
}
