/*
 * Lists how updates are obtained: none, from a zip, or over the internet.
 */
namespace lorriRo.Updating
{
	public enum UPDATE_METHOD { None, Zip, Internet }
}
