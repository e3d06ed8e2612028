// Stands in for the game's screens the plug-in looks at: main menu (Hex.MainMenu), net-hub navigation bar, lobby screen (ScLobby2) and file explorer (BhFileExplorer).
using System.Runtime.CompilerServices;
using Hex.Files;
using UnityEngine;

namespace Hex.UI.Flow
{
    /// <summary>Fade of a screen's navigation; 1 when fully shown.</summary>
    public sealed class NavigationAlpha { public float alpha; }
}

namespace Hex.MainMenu
{
    public sealed class ScMainMenu
    {
        public static ScMainMenu? me;
        public Hex.UI.Flow.NavigationAlpha navigationAlpha = new();
        /// <summary>True while the main menu is shown.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool qky() => me is not null;
    }
}

namespace Hex.GameHub.NavigationBar
{
    public sealed class ScNavigationBarNetHub
    {
        public static ScNavigationBarNetHub? cczh { get; internal set; }
        /// <summary>The lobby page of the net hub.</summary>
        public fs cczk = null!;
    }
}

namespace Hex.GameHub.Lobby.UI
{
    /// <summary>The lobby screen; cvsl is true once it shows a lobby.</summary>
    public sealed class ScLobby2 : MonoBehaviour
    {
        public ScLobby2(IntPtr pointer) : base(pointer) { }
        public bool cvsl;
    }
}

namespace Hex.UI.GeneralKit
{
    /// <summary>A file picker: lists the files of type chef in folder chee.</summary>
    public sealed class BhFileExplorer : MonoBehaviour
    {
        public BhFileExplorer(IntPtr pointer) : base(pointer) { }
        public Folder? chee;
        public FileType chef;
        public readonly List<qo> entries = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void yhr(Folder folder, FileType type)
        {
            entries.Clear();
            entries.AddRange(qv.bvyg!.Files(folder).Where(f => qv.bvyg.jsp(f).type == type));
        }
    }
}
