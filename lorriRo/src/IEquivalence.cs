namespace lorriRo
{
    /// <summary>
    /// Tells whether two objects stand for the same thing (the same airspace, chart or alert item),
    /// even when they are different instances.
    /// </summary>
    public interface IEquivalence
    {
        bool IsEquivalentTo(IEquivalence otherItem);
    }
}
