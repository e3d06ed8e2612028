/*
 * Checks MetadataPatcher.Apply, which writes the drafted factions and heroes from a marked
 * template into the spawns of a metadata object, matched by owner. The nested classes model that
 * metadata as a title plus an object array of spawns. Apply clears the city and hero flags, undoes
 * all writes if any write fails, and checks the title and owners first.
 */
using QuavoNor.DraftBridge;

namespace QuavoNor.Tests.Core;

public class MetadataPatcherTests
{
    public class Spawn
    {
        public int owner; public string factionSid = ""; public string heroSid = ""; public bool isCityDefined = true;
        /// <summary>
        /// Virtual so that BrokenSpawn can make this write fail.
        /// </summary>
        public virtual bool isHeroDefined { get; set; } = true;
    }
    /// <summary>A spawn whose last write fails, as a game object can.</summary>
    public sealed class BrokenSpawn : Spawn { public override bool isHeroDefined { get => true; set => throw new InvalidOperationException("write_failed"); } }
    public sealed class Spawns { public object[] spawns = []; }
    /// <summary>
    /// The default title equals the sample template's name, so Apply accepts it.
    /// </summary>
    public sealed class Metadata { public string title = "QuavoNor - Jebus Cross - ABC123"; public Spawns spawns = new(); }

    [Fact]
    public void WritesTheDraftedFactionsAndHeroesIntoBothSpawns()
    {
        Spawn first = new() { owner = 1 }, second = new() { owner = 2 };
        // The spawns are given in reverse order, and each still gets the player with its owner
        // number.
        Assert.True(MetadataPatcher.Apply(Samples.Template(), new Metadata { spawns = { spawns = [second, first] } }));
        // Both flags become false once the drafted values are written.
        Assert.Equal(("human", "human_hero_2", false, false), (first.factionSid, first.heroSid, first.isCityDefined, first.isHeroDefined));
        Assert.Equal(("undead", "necro_hero_1"), (second.factionSid, second.heroSid));
    }

    [Fact]
    public void UndoesEveryWriteWhenOneFails()
    {
        // The second spawn throws on its hero flag, after the first spawn was already written.
        Spawn first = new() { owner = 1, factionSid = "nature" }, second = new BrokenSpawn { owner = 2 };
        Assert.ThrowsAny<Exception>(() => MetadataPatcher.Apply(Samples.Template(), new Metadata { spawns = { spawns = [first, second] } }));
        // Faction "nature", the empty hero and both true flags are back, so the earlier writes
        // were undone.
        Assert.Equal(("nature", "", true, true), (first.factionSid, first.heroSid, first.isCityDefined, first.isHeroDefined));
        Assert.Equal(("", ""), (second.factionSid, second.heroSid));
    }

    [Fact]
    public void ChecksTheTitleAndTheOwners()
    {
        // A template without the marker makes Apply return false instead of throwing.
        Assert.False(MetadataPatcher.Apply("{\"name\":\"Plain\"}", new Metadata()));
        Assert.Equal("metadata_title_mismatch", Assert.Throws<FormatException>(() => MetadataPatcher.Apply(Samples.Template(), new Metadata { title = "Other" })).Message);
        // Two spawns with owner 1 are refused as invalid_player_order.
        var twice = new Metadata { spawns = { spawns = [new Spawn { owner = 1 }, new Spawn { owner = 1 }] } };
        Assert.Equal("invalid_player_order", Assert.Throws<FormatException>(() => MetadataPatcher.Apply(Samples.Template(), twice)).Message);
    }
}
