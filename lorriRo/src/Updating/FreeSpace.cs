/*
 * A StatusForm subclass with no added members, shared through a static Instance.
 */
namespace lorriRo.Updating
{
  class FreeSpace : StatusForm
  {
    public static FreeSpace Instance = new FreeSpace();

    public FreeSpace()
    {
    }
  }
}
