namespace lorriRo
{
    /// <summary>
    /// The font size steps the user can pick. The values index the 10-entry size tables in Fonts
    /// (NotSpecified is entry 0, Smallest to Largest are entries 1 to 9), so their order must not
    /// change. NotSet marks settings that never stored a size; Half_larger is the top of the range
    /// that still counts as Normal.
    /// </summary>
    public enum FontSizeRating
    {
        NotSet = -1,
        NotSpecified = 0,
        Smallest = 1,
        Smaller = 2,
        Small = 3,
        NormalSmall = 4,
        Normal = 5,
        NormalLarge = 6,
        Half_larger = NormalLarge,
        Large = 7,
        Larger = 8,
        Largest = 9,
    }
}
