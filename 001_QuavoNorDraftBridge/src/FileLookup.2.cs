using System.Reflection;

namespace QuavoNor.DraftBridge;

public static class FileLookup
{
    public static object? ByPath(object filesystem, string virtualPath)
    {
        var lookup = filesystem.GetMethodsNamedLookup("jsy");
        var args = new object?[] { virtualPath, null };
        return lookup.Invoke(filesystem, args) is true ? args[1] : null;
    }

    public static object? FolderByPath(object filesystem, string virtualPath)
    {
        var args = new object?[] { virtualPath, null };
        return filesystem.GetMethodsNamedLookup("jsz").Invoke(filesystem, args) is true ? args[1] : null;
    }

    public static string UserTemplateFolder(string root) => root.TrimEnd('/') + "/user";

    private static MethodInfo GetMethodsNamedLookup(this object filesystem, string name) =>
        filesystem.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public).Single(m =>
            m.Name == name && m.ReturnType == typeof(bool) && m.GetParameters().Length == 2 &&
            m.GetParameters()[0].ParameterType == typeof(string) && m.GetParameters()[1].IsOut);
}
