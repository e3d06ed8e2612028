/*
 * Checks TemplateDocument.ReadInfo. A template with no marker gives null. A wrong marker, a schema
 * version other than 1, or a name whose code differs from the draft's room code throws
 * invalid_template_marker. Otherwise it reads the draft, base id and file name.
 */
using QuavoNor.DraftBridge;

namespace QuavoNor.Tests.Core;

public class TemplateDocumentTests
{
    [Fact]
    public void ReadsTheDraftOfAMarkedTemplate()
    {
        var info = TemplateDocument.ReadInfo(Samples.Template())!;
        // The file name is the template name followed by ".rmg.json".
        Assert.Equal(("ABC123", "Jebus Cross.rmg.json", "QuavoNor - Jebus Cross - ABC123.rmg.json"), (info.Draft.RoomCode, info.BaseId, info.FileName));
        Assert.Equal(["human_hero_2", "necro_hero_1"], info.Draft.Players.Select(p => p.HeroSid));
        Assert.Null(TemplateDocument.ReadInfo("{\"name\":\"Jebus Cross\"}"));
    }

    [Theory]
    [InlineData("quavonor.other", "QuavoNor - Jebus Cross - ABC123", 1)]
    [InlineData("quavonor.draftbridge", "QuavoNor - Jebus Cross - ABC123", 2)]
    [InlineData("quavonor.draftbridge", "QuavoNor - Jebus Cross - FFFFFF", 1)]
    public void RefusesABadMarker(string marker, string name, int schemaVersion) =>
        Assert.Equal("invalid_template_marker", Assert.Throws<FormatException>(() => TemplateDocument.ReadInfo(Samples.Template(marker, name, schemaVersion: schemaVersion))).Message);

    [Fact]
    public void MapDraftTemplatesHaveTheirOwnNameAndNeedNoBalancedGold()
    {
        var unbalanced = Samples.Draft(300, 120);
        // With the mapdraft marker, gold of 300 and 120 is accepted under its own name form. The
        // same gold under the draftbridge marker throws invalid_gold.
        Assert.Equal("ABC123-MapDraft-Jebus Cross", TemplateDocument.ReadInfo(Samples.Template("quavonor.mapdraft", "ABC123-MapDraft-Jebus Cross", unbalanced))!.Name);
        Assert.Equal("invalid_gold", Assert.Throws<FormatException>(() => TemplateDocument.ReadInfo(Samples.Template(draft: Samples.Draft(300, 120)))).Message);
    }
}
