// Stands in for the game's start-up: creates the singletons the plug-in finds (file manager, lobby page, input, main menu) and moves the game on by one frame.
using Hex.Files;
using Hex.GameHub.Lobby;
using Hex.GameHub.Lobby.UI;
using Hex.GameHub.NavigationBar;
using Hex.MainMenu;
using Hex.UI.GeneralKit;
using UnityEngine;

namespace Hex;

public static class GameRuntime
{
    public static string GameFolder { get; private set; } = "";
    public static fs LobbyPage { get; private set; } = null!;
    public static gd LobbyCreator { get; private set; } = null!;
    public static cbf Input { get; private set; } = null!;

    /// <summary>Loads the templates under &lt;gameFolder&gt;/MapTemplates and shows the main menu, whose navigation fades in over four frames.</summary>
    public static void Start(string gameFolder)
    {
        GameFolder = Path.GetFullPath(gameFolder);
        qv.bvyg = new qv(GameFolder);
        LobbyPage = new fs();
        LobbyCreator = new gd();
        ScNavigationBarNetHub.cczh = new ScNavigationBarNetHub { cczk = LobbyPage };
        Input = new cbf();
        Input.contexts.Add(new cbe());
        Input.contexts.Add(new MapMain.MapInputContext());
        ScMainMenu.me = new ScMainMenu();
    }

    public static void Frame()
    {
        if (ScMainMenu.me?.navigationAlpha is { alpha: < 1f } fade) fade.alpha = Math.Min(1f, fade.alpha + 0.25f);
    }

    /// <summary>Creates a lobby as the game does: preselects the default template, builds its start info, submits, then shows the lobby screen.</summary>
    public static LobbyState CreateLobby(int mode, string name = "Lobby")
    {
        var file = ckg.rww(EGameMode.AdventureMap, qv.bvyg!) ?? throw new InvalidOperationException("no_map_template");
        var state = new LobbyState { GameMode = mode, GameStartInfo = cjt.rux(file, mode) };
        LobbyCreator.hnr(state, file, name);
        ScMainMenu.me = null;
        new GameObject("Lobby").AddComponent<ScLobby2>().cvsl = true;
        return state;
    }

    /// <summary>Opens the template picker on the user templates folder.</summary>
    public static BhFileExplorer OpenFileExplorer()
    {
        var files = qv.bvyg!;
        files.jsz(files.jsq(files.jsm(RootFolder.MapTemplates)).virtualPath + "/user", out var folder);
        var explorer = new GameObject("FileExplorer").AddComponent<BhFileExplorer>();
        explorer.chee = folder;
        explorer.chef = FileType.MapTemplate;
        explorer.yhr(folder, FileType.MapTemplate);
        return explorer;
    }
}
