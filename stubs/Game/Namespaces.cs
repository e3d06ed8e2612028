// Stands in for namespaces of the game that the plug-in imports without using anything from them.
namespace Hex.UI { internal static class Namespace { } }
namespace Hex.Sound { internal static class Namespace { } }
namespace Hex.Sound.Runtime { internal static class Namespace { } }
namespace Hex.Res { internal static class Namespace { } }
namespace MapMain.Data { internal static class Namespace { } }
namespace MapMain.Commands { internal static class Namespace { } }
namespace Il2Cpp { internal static class Namespace { } }
