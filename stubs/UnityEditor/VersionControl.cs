// Stands in for the UnityEditor.VersionControl namespace, which ModuleConfigWindow imports and calls nothing from.
namespace UnityEditor.VersionControl
{
    public static class Provider { }
}
