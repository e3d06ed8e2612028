// Stands in for the game's lobby: start info and its settings, lobby commands, the lobby page (fs), lobby creation (gd), default template (ckg), start info builder (cjt), speed catalog (bao).
using System.Runtime.CompilerServices;
using Hex.Files;
using Hex.GameHub.Lobby;
using Hex.SharedLibrary.Commands;
using Hex.SharedLibrary.Commands.Lobby;
using Hex.SharedLibrary.Models.Lobby;

namespace Hex.SharedLibrary.Models.Lobby
{
    public sealed class SideTimerSettings
    {
        public int TurnTime { get; set; } = 120;
        public int BattleTime { get; set; } = 60;
        public bool TimerEnabled { get; set; }
        internal SideTimerSettings Clone() => (SideTimerSettings)MemberwiseClone();
    }

    /// <summary>Game settings a lobby starts with.</summary>
    public sealed class GameStartInfo
    {
        public int MapSpeed { get; set; } = 1;
        public int BattleSpeed { get; set; } = 1;
        public SideTimerSettings SideTimerSettings { get; set; } = new();
        public GameStartInfo Clone() { var copy = (GameStartInfo)MemberwiseClone(); copy.SideTimerSettings = SideTimerSettings.Clone(); return copy; }
    }
}

namespace Hex.SharedLibrary.Commands
{
    /// <summary>A command sent to the lobby (an interface in the game; a proxy class under interop).</summary>
    public class ICommand : Il2CppSystem.Object
    {
        public ICommand() : base(IntPtr.Zero) { }
        internal virtual void Apply(LobbyState state) { }
    }
}

namespace Hex.SharedLibrary.Commands.Lobby
{
    public sealed class CmdLobbySetMap : ICommand
    {
        public CmdLobbySetMap(qo map) => this.map = map;
        public qo map;
        internal override void Apply(LobbyState state) => state.Map = map;
    }

    public sealed class CmdLobbySetStartInfoSettings : ICommand
    {
        public CmdLobbySetStartInfoSettings(GameStartInfo settings) => this.settings = settings;
        public GameStartInfo settings;
        internal override void Apply(LobbyState state) => state.GameStartInfo = settings.Clone();
    }
}

namespace Hex.GameHub.Lobby
{
    /// <summary>State of a lobby: play mode (0 teams, 2 all pick, 1000 free for all), its map and start info.</summary>
    public sealed class LobbyState
    {
        public int GameMode { get; set; }
        public qo? Map { get; set; }
        public GameStartInfo GameStartInfo { get; set; } = new();
    }
}

public enum EGameMode { None, AdventureMap, Campaign }

/// <summary>The lobby page: the current lobby's state, whether the local player hosts it, and map changes sent as command batches.</summary>
public sealed class fs
{
    public LobbyState? cuqi;
    public bool host;
    /// <summary>Every command batch the page sent, in order.</summary>
    public readonly List<ICommand[]> sent = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool hjp() => host;

    /// <summary>Selects a template for the lobby: builds the batch, sends it and applies it to the lobby state.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void hjs(qo file, int mode)
    {
        var commands = new Il2CppSystem.Collections.Generic.List<ICommand>();
        hsk(file, mode, commands);
        var batch = new ICommand[commands.Count];
        for (var i = 0; i < batch.Length; i++) batch[i] = commands[i];
        sent.Add(batch);
        if (cuqi is not null) foreach (var command in batch) command.Apply(cuqi);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void hsk(qo file, int mode, Il2CppSystem.Collections.Generic.List<ICommand> commands) => commands.Add(new CmdLobbySetMap(file));
}

/// <summary>Builds the start info a new lobby gets for a template.</summary>
public static class cjt
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameStartInfo rux(qo file, int mode) => new();
}

/// <summary>Picks the template preselected when a lobby is created: the first map template in the file manager.</summary>
public static class ckg
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static qo? rww(EGameMode mode, qv files)
    {
        var root = files.jsm(RootFolder.MapTemplates);
        return files.Files(root).Concat(files.jsz(root.virtualPath + "/user", out var user) ? files.Files(user) : Enumerable.Empty<qo>()).FirstOrDefault();
    }
}

/// <summary>Lobby creation: submits the final request and enters the new lobby as its host.</summary>
public sealed class gd
{
    /// <summary>Each request sent: the lobby name, its template and a copy of the start info as sent.</summary>
    public readonly List<(string Name, qo File, GameStartInfo StartInfo)> requests = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void hnr(LobbyState state, qo file, string name)
    {
        requests.Add((name, file, state.GameStartInfo.Clone()));
        state.Map = file;
        var page = Hex.GameRuntime.LobbyPage;
        page.cuqi = state;
        page.host = true;
    }
}

/// <summary>One entry of the game's speed list.</summary>
public sealed class bao
{
    public int bwsz;
    public string name = "";
    public static readonly List<bao> bwtr = new() { new() { bwsz = 1, name = "Normal" }, new() { bwsz = 2, name = "Fast" }, new() { bwsz = 3, name = "Faster" }, new() { bwsz = 4, name = "Fastest" } };
}
