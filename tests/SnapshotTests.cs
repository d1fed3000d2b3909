/*
 * Drives the plugin's Save and Load snapshot buttons through the host's file browser, then checks
 * the written JSON, the status text and the toggles a loaded file sets. Every test works relative
 * to the current directory, which the class points at a fresh temporary folder so saved files
 * never mix between tests.
 */
using System;
using System.IO;
using SimpleJSON;
using Xunit;
using static Scenes;

// Each test runs in a folder of its own, which plays the host's folder.
public class SnapshotTests : IDisposable
{
    private const string Folder = "Saves/PluginData/HeadView";
    /// <summary>
    /// Captured before the constructor changes directory, so Dispose can return there.
    /// </summary>
    private readonly string _home = Directory.GetCurrentDirectory();
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own empty folder; Dispose
    /// deletes it recursively after restoring the directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public SnapshotTests() { Directory.SetCurrentDirectory(_dir); }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(_home);
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void Save_WritesTheFlagsUnderTheChosenName_AndConfirms()
    {
        var scene = WithPlugin();
        scene.SetToggle("Show tongue", true);
        scene.Click("Save");
        // A blank name ends the save without writing: the status stays at Ready and the folder
        // holds no file.
        scene.controller.fileBrowserUI.Choose("");
        Assert.StartsWith("Ready.", scene.Status);
        Assert.Empty(Directory.GetFiles(Folder));

        scene.Click("Save");
        scene.controller.fileBrowserUI.Choose("mine");
        string path = Folder + "/mine.json";
        Assert.Equal("Snapshot saved:\n" + path, scene.Status);
        var saved = JSONNode.Parse(File.ReadAllText(path));
        Assert.Equal("HeadView-1", saved["format"].Value);
        // The plugin was never switched on, so the file records active as false; hideHead and
        // hideHair keep their default true and only the tongue was toggled.
        Assert.False(saved["active"].AsBool);
        Assert.True(saved["hideHead"].AsBool && saved["hideHair"].AsBool && saved["showTongue"].AsBool);
        Assert.False(saved["viewRelativeRotation"].AsBool);
        Assert.NotEqual("", saved["savedAt"].Value);
    }

    [Fact]
    public void Load_SetsTheFlagsAndActive()
    {
        var scene = WithPlugin();
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Folder + "/s.json", "{\"format\":\"HeadView-1\",\"active\":true,\"hideHead\":false," +
            "\"hideHair\":false,\"showTongue\":true,\"viewRelativeRotation\":true}");
        scene.Click("Load snapshot");
        var browser = scene.controller.fileBrowserUI;
        // The browser both opens in the snapshot folder and offers it as its first shortcut.
        Assert.Equal(Folder, browser.defaultPath);
        Assert.Equal(Folder, browser.shortCuts[0].path);
        browser.Choose("s.json");
        Assert.Equal("Snapshot loaded. Control is active.", scene.Status);
        // Loading active: true switches control on, which turns off the head's physics.
        Assert.False(scene.head.physicsEnabled);
        Assert.False(scene.plugin.GetBoolJSONParam("Hide head and eyes").val);
        Assert.False(scene.plugin.GetBoolJSONParam("Hide hair").val);
        Assert.True(scene.plugin.GetBoolJSONParam("Show tongue").val);
        Assert.True(scene.plugin.GetBoolJSONParam("RMB relative to view").val);
        // With head and hair shown and the tongue shown, an active control hides nothing.
        Assert.Equal("", HiddenSlots(scene) + HiddenItems(scene));
    }

    // An old snapshot without hideHair or viewRelativeRotation takes their defaults; another kind of
    // JSON file changes nothing.
    [Theory]
    [InlineData("{\"format\":\"HeadView-1\"}", "Snapshot loaded. Control disabled.", true, false)]
    [InlineData("{\"atoms\":[{\"id\":\"Person\"}]}", "The selected file is not a head and gaze snapshot.", false, true)]
    public void Load_DefaultsAndOtherFiles(string json, string status, bool hideHair, bool viewRelative)
    {
        // Both toggles are first moved off their defaults, so the first case shows absent keys
        // restoring the defaults (hair hidden, view-relative off) and the second shows a foreign
        // file leaving them as set.
        var scene = WithPlugin();
        scene.SetToggle("Hide hair", false);
        scene.SetToggle("RMB relative to view", true);
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Folder + "/f.json", json);
        scene.Click("Load snapshot");
        scene.controller.fileBrowserUI.Choose("f.json");
        Assert.Equal(status, scene.Status);
        Assert.Equal(hideHair, scene.plugin.GetBoolJSONParam("Hide hair").val);
        Assert.Equal(viewRelative, scene.plugin.GetBoolJSONParam("RMB relative to view").val);
    }
}
