using System;
using System.Linq;
using UnityEngine;
using Xunit;

// The stand-ins keep one world and one input state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Scenes
{
    public static HostScene WithPlugin(string mode = "desktop", string atomType = "Person")
    {
        var scene = HostScene.Build(mode, atomType);
        scene.AddPlugin<HeadView>();
        return scene;
    }

    public static HostScene Active(string mode = "desktop")
    {
        var scene = WithPlugin(mode);
        scene.SetToggle("Active", true);
        scene.Frames(1);
        return scene;
    }

    public static bool IsActive(HostScene scene) { return scene.plugin.GetBoolJSONParam("Active").val; }

    // Turning Active on fails with status, and leaves Active off and the head untouched.
    public static void Refused(HostScene scene, string status)
    {
        scene.SetToggle("Active", true);
        Assert.Equal(status, scene.Status);
        Assert.False(IsActive(scene));
        Assert.True(scene.head == null || scene.head.physicsEnabled);
    }

    public static void Near(Vector3 expected, Vector3 actual)
    {
        Assert.True((expected - actual).magnitude < 1e-3f, "expected " + expected + ", got " + actual);
    }

    public static void Same(Quaternion a, Quaternion b)
    {
        Assert.True(Math.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w) > 0.99999f, "expected " + a + ", got " + b);
    }

    public static Vector3 EyeCenter(HostScene scene)
    {
        var head = scene.atom.transform.Find("rescale2/hip/head");
        return (head.Find("lEye").position + head.Find("rEye").position) * 0.5f;
    }

    public static void Hold(int mouseButton, float mouseX, float mouseY)
    {
        Input.SetMouseButton(mouseButton, true);
        Input.SetAxis("Mouse X", mouseX);
        Input.SetAxis("Mouse Y", mouseY);
    }

    // The skin slots switched off in the arrays that draw (the GPU skin's in the default scene).
    public static string HiddenSlots(HostScene scene)
    {
        var skin = scene.skin;
        return string.Join(",", skin.materialNames.Where((name, i) => !skin.materialsEnabled[i]));
    }

    public static string HiddenItems(HostScene scene)
    {
        return string.Join(",", scene.HiddenItems());
    }
}
