using _Microsoft.Android.Resource.Designer;

namespace lorriRo
{
    public class Resource : _Microsoft.Android.Resource.Designer.ResourceConstant
    {
    }
}
