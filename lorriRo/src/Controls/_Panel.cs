/*
 * Internal base type whose protected constructor ignores its parent form.
 */
using lorriRo.Forms;

namespace lorriRo.Controls
{
	internal class _Panel
	{
		protected _Panel(IForm parent)
		{
		}
	}
}
