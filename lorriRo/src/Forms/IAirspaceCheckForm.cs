namespace lorriRo.Forms
{
    /// <summary>
    /// The form that steps through the airspaces a route crosses. CurrentIndex is the checkpoint
    /// shown now; it may point past the list, and then HasCurrentCheckpoint is false.
    /// </summary>
    internal interface IAirspaceCheckForm : IForm
    {
        int CurrentIndex { get; set; }
        bool HasCurrentCheckpoint { get; }

        void AddCheckPoint(AirspaceCheckEntry airspace);

        /// <summary>Shows the current checkpoint's airspace on the map.</summary>
        void ShowAirspace();
    }
}
