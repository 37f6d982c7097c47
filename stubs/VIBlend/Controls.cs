// Stand-in for the VIBlend.WinForms.Controls namespace (not served here). MainGUI imports the
// namespace but uses none of its controls; this marker type only makes the namespace exist.
namespace VIBlend.WinForms.Controls
{
    public static class NamespaceMarker
    {
    }
}
