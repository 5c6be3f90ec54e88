// Stand-in for TextMeshPro (TMPro): the plug-in imports the namespace and calls nothing in it.
namespace TMPro
{
    internal static class TMProPlaceholder
    {
    }
}
