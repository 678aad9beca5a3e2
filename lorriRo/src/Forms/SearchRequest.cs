/*
 * Holds one search's text; ToString shows it in brackets.
 */
using Microsoft.Win32;

namespace lorriRo.Forms
{
    public class SearchRequest
    {
        public string SearchText;

        public override string ToString() { return "SearchRequest[" + SearchText + "]"; }
    }
}
