/*
 * Finds a file or folder by virtual path by calling a try-style method on an arbitrary filesystem
 * object through reflection. On success it returns the out value, otherwise null.
 */
using System.Reflection;

namespace QuavoNor.DraftBridge;

public static class FileLookup {
    public static object? ByPath(object filesystem, string virtualPath) {
        var method = filesystem.FindTryMethod("jsy");
        var arguments = new object?[] { virtualPath, null };
        // Invoke writes the out value into arguments[1]; comparing the boxed result with true
        // gives null when the method returns false.
        return Equals(method.Invoke(filesystem, arguments), true) ? arguments[1] : null;
    }
    public static object? FolderByPath(object filesystem, string virtualPath) {
        var method = filesystem.FindTryMethod("jsz");
        var arguments = new object?[] { virtualPath, null };
        return Equals(method.Invoke(filesystem, arguments), true) ? arguments[1] : null;
    }
    public static string UserTemplateFolder(string root) => root.TrimEnd('/') + "/user";
    /// <summary>
    /// Picks the one public instance method with this name that returns bool and takes a string and
    /// then an out parameter; Single throws if none or several match.
    /// </summary>
    static MethodInfo FindTryMethod(this object filesystem, string name) => filesystem.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
        .Single(m => m.Name == name && m.ReturnType == typeof(bool) && m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType == typeof(string) && m.GetParameters()[1].IsOut);
}
