/*
 * Tests how HeadViewVisibility hides skin material slots and clothing or hair items for the head,
 * hair and tongue switches, and how it undoes that. As the tests expect, a slot is recognised by
 * its name prefix, or by its GPU material's name when the slot name fits no rule, and a needed
 * group that cannot be found makes Apply fail with a message that also switches Active off.
 * NeedsRefresh reports when an item switch, a finished load or a character swap calls for another
 * Apply, and one test checks which of two material flag arrays Apply writes.
 */
using System;
using System.Linq;
using Xunit;
using static Scenes;

public class VisibilityTests
{
    private const string Head = "Face,Lips,Teeth,Irises,Sclera,Eyelashes";

    /// <summary>
    /// Fails the test with the error text Apply returns when it refuses.
    /// </summary>
    private static void Apply(HeadViewVisibility visibility, HostScene scene, bool hideHead, bool hideTongue, bool hideHair)
    {
        string error;
        Assert.True(visibility.Apply(scene.geometry, hideHead, hideTongue, hideHair, out error), error);
    }

    [Fact]
    public void Visibility_HidesHeadHairAndTongue_ReappliesOnChange_AndRestores()
    {
        var scene = Active();
        // Once active with default switches, every head slot and the tongue are hidden, along with
        // all head and hair items.
        Assert.Equal("Face,Lips,Teeth,Tongue,Irises,Sclera,Eyelashes", HiddenSlots(scene));
        Assert.Equal("ScalpHair,Eyebrows,Glasses,Cap,Wig,NoseRing", HiddenItems(scene));
        scene.SetToggle("Hide hair", false);
        scene.SetToggle("Show tongue", true);
        Assert.Equal(Head, HiddenSlots(scene));
        // Showing the tongue and the hair brings back Tongue, ScalpHair and Wig.
        Assert.Equal("Eyebrows,Glasses,Cap,NoseRing", HiddenItems(scene));
        scene.SetItem("Mask", true);
        // The Mask switched on while active is hidden after one frame, without any Apply call from
        // the test.
        scene.Frames(1);
        Assert.Equal("Eyebrows,Glasses,Cap,Mask,NoseRing", HiddenItems(scene));
        scene.SetToggle("Active", false);
        Assert.Equal("", HiddenSlots(scene) + HiddenItems(scene));
    }

    [Fact]
    public void SlotKinds_ByPrefix_AndByMaterialNameWhenTheSlotIsUnknown()
    {
        var scene = HostScene.Build();
        var skin = scene.skin;
        // The seventh slot is named Slot7, which fits no rule, but its GPU material is renamed
        // Nostrils, so it is hidden as head by material name; Face_1 counts through its Face
        // prefix.
        skin.materialNames = new[] { "Face_1", "Pupils", "InnerMouth", "Tongue", "Irises", "Torso", "Slot7", "Arms", "Ears" };
        for (int i = 0; i < skin.GPUmaterials.Length; i++) skin.GPUmaterials[i].name = skin.materialNames[i];
        skin.GPUmaterials[6].name = "Nostrils";
        var visibility = new HeadViewVisibility();
        Apply(visibility, scene, true, false, false);
        Assert.Equal("Face_1,Pupils,InnerMouth,Irises,Slot7,Ears", HiddenSlots(scene));
        // A second Apply replaces the first: with only the tongue switch on, the head slots come
        // back and Tongue alone is hidden.
        Apply(visibility, scene, false, true, false);
        Assert.Equal("Tongue", HiddenSlots(scene));
    }

    [Theory]
    [InlineData("Face", false, "Could not enable: The head and eye materials for this skin were not recognized: transparency was not applied.")]
    [InlineData("Irises,Sclera,Eyelashes", true, "Operation interrupted by an error: The head and eye materials for this skin were not recognized: transparency was not applied.")]
    [InlineData("Tongue", false, "Could not enable: The tongue material for this skin was not recognized: transparency was not applied.")]
    public void UnrecognisedSkin_ChangesNoFlag_AndActiveGoesOff(string missing, bool whileActive, string status)
    {
        var scene = whileActive ? Active() : WithPlugin();
        var skin = scene.skin;
        // A new array, as a skin swap gives; each missing slot gets a name no rule knows.
        skin.materialNames = skin.materialNames.Select(n => missing.Split(',').Contains(n) ? "Unknown" : n).ToArray();
        // The GPU materials are renamed too, so the fallback by material name finds nothing
        // either.
        foreach (var material in skin.GPUmaterials.Where(m => missing.Split(',').Contains(m.name))) material.name = "Unknown";
        // Losing the materials while active is caught on the next frame; otherwise enabling is
        // tried against the changed skin.
        if (whileActive) scene.Frames(1);
        else scene.SetToggle("Active", true);
        Assert.Equal(status, scene.Status);
        Assert.False(IsActive(scene));
        Assert.Equal("", HiddenSlots(scene) + HiddenItems(scene));
    }

    // Brows go with the head, body hair and body clothing stay, hair-like clothing goes with the hair,
    // head clothing is found by tag (Glasses), by head bone (Cap) and by name (NoseRing), and the
    // switched-off Mask is not recorded.
    [Theory]
    [InlineData(true, false, "Eyebrows,Glasses,Cap,NoseRing")]
    [InlineData(false, true, "ScalpHair,Wig")]
    public void Items_FollowTheHeadOrTheHairSwitch(bool hideHead, bool hideHair, string hidden)
    {
        var scene = HostScene.Build();
        var visibility = new HeadViewVisibility();
        Apply(visibility, scene, hideHead, false, hideHair);
        Assert.Equal(hidden, HiddenItems(scene));
        // Restore unhides every item the Apply recorded.
        visibility.Restore();
        Assert.Equal("", HiddenItems(scene));
    }

    [Fact]
    public void NeedsRefresh_AfterAnItemSwitch_AFinishedLoad_AndACharacterSwap()
    {
        var scene = HostScene.Build();
        var wig = scene.Items.First(i => i.uid == "Wig");
        // The wig starts unloaded, so its later load counts as a change.
        wig.ready = false;
        var visibility = new HeadViewVisibility();
        Apply(visibility, scene, true, true, true);
        Assert.False(visibility.NeedsRefresh(scene.geometry));
        scene.SetItem("Mask", true);
        Assert.True(visibility.NeedsRefresh(scene.geometry));
        Apply(visibility, scene, true, true, true);
        wig.ready = true;
        // Firing the loaded handlers once the wig is ready marks the visibility stale.
        wig.onLoadedHandlers();
        Assert.True(visibility.NeedsRefresh(scene.geometry));
        Apply(visibility, scene, true, true, true);
        Assert.False(visibility.NeedsRefresh(scene.geometry));
        // Swapping the selected character alone also calls for a refresh.
        scene.geometry.selectedCharacter = scene.Character("Other");
        Assert.True(visibility.NeedsRefresh(scene.geometry));
    }

    // A running character run draws the GPU skin; without one, a dual-quaternion skin draws the base mesh.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Apply_WritesTheFlagsOfWhatDraws(bool characterRunEnabled)
    {
        var scene = HostScene.Build();
        scene.skin.skinMethod = DAZSkinV2.SkinMethod.DualQuaternion;
        scene.geometry.selectedCharacter.GetComponent<DAZCharacterRun>().enabled = characterRunEnabled;
        Apply(new HeadViewVisibility(), scene, true, false, false);
        // Only the array that draws has its first flag cleared by the head switch; the other array
        // keeps every flag true.
        var drawn = characterRunEnabled ? scene.skin.materialsEnabled : scene.skin.dazMesh.materialsEnabled;
        var other = characterRunEnabled ? scene.skin.dazMesh.materialsEnabled : scene.skin.materialsEnabled;
        Assert.False(drawn[0]);
        Assert.DoesNotContain(false, other);
    }
}
