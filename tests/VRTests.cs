/*
 * Checks how the plugin takes over the right stick in VR: under SteamVR it wraps the controller's
 * move actions so their Y reads zero and uses stick Y to lift the head, and under Oculus it
 * unbinds the navigation axes mapped to right stick Y. Both paths must hand the original bindings
 * back when Active is switched off, and moving the rig must carry the head along unless the world
 * UI is open.
 */
using UnityEngine;
using Valve.VR;
using Xunit;
using static Scenes;
using Axis = JoystickControl.Axis;

public class VRTests
{
    private const SteamVR_Input_Sources Right = SteamVR_Input_Sources.RightHand;

    [Fact]
    public void SteamVR_WrapsTheMoveActions_LiftsWithStickY_CarriesNavigation_AndPutsThemBack()
    {
        var scene = Active("openvr");
        var sc = scene.controller;
        scene.SetRightStick(0.4f, 1f);
        // The controller now holds wrappers that report Y as zero, while the scene keeps the
        // original action with the raw reading.
        Assert.Equal(new Vector2(0.4f, 0f), sc.freeMoveAction.GetAxis(Right));
        Assert.Equal(new Vector2(0.4f, 0f), sc.freeModeMoveAction.GetAxis(Right));
        Assert.Equal(new Vector2(0.4f, 1f), scene.freeMoveAction.GetAxis(Right));
        var head = scene.head.control;
        var start = head.position;
        // Full stick Y for 60 frames lifts the head by 0.1, the same rate the Oculus test sees as
        // 0.05 over 30 frames.
        scene.Frames(60);
        Near(start + Vector3.up * 0.1f, head.position);

        scene.SetRightStick(0f, 0f);
        start = head.position;
        var offset = sc.heightAdjustTransform;
        var before = offset.position;
        offset.localPosition += new Vector3(0f, 0f, 0.5f);
        // Measured in world space, since the change to localPosition need not equal the move in
        // the world.
        var moved = offset.position - before;
        scene.Frames(1);
        Near(start + moved, head.position);
        // The camera is anchored at the eyes again right before rendering.
        offset.localPosition += new Vector3(0.3f, 0f, 0f);
        Application.onBeforeRender();
        Near(EyeCenter(scene), scene.camera.transform.position);
        // With the world UI open, navigation no longer carries the head.
        sc.worldUIActivated = true;
        start = head.position;
        scene.Frames(1);
        offset.localPosition += new Vector3(0f, 0.2f, 0f);
        scene.Frames(1);
        // The offset moved between the two frames, but the head stayed where it was.
        Near(start, head.position);

        scene.SetToggle("Active", false);
        // Switching off puts back the very same action objects, not copies.
        Assert.Same(scene.freeMoveAction, sc.freeMoveAction);
        Assert.Same(scene.freeModeMoveAction, sc.freeModeMoveAction);
    }

    [Fact]
    public void SteamVR_WithoutTheRightController_CannotBeEnabled()
    {
        var scene = WithPlugin("openvr");
        scene.controller.viveObjectRight = null;
        Refused(scene, "Could not enable: The native right SteamVR controller was not found.");
    }

    [Fact]
    public void SteamVRAction_ZeroesTheRightHandsY_AndHandsOtherSourcesOnUntouched()
    {
        // Setting the axis twice leaves the second value as axis and the first as lastAxis, so the
        // wrapper must give (0.6, 0) and (0.2, 0) while the source still reads (0.6, -0.7).
        var original = SteamVR_Action_Vector2.Create("/actions/default/in/FreeMove", 7ul);
        var source = original[Right];
        source.SetAxis(new Vector2(0.2f, 0.5f));
        source.SetAxis(new Vector2(0.6f, -0.7f));
        var wrapped = new HeadViewSteamVRAction(original);
        var right = wrapped[Right];
        Assert.Equal(new Vector2(0.6f, 0f), right.axis);
        Assert.Equal(new Vector2(0.2f, 0f), right.lastAxis);
        Assert.Equal(new Vector2(source.delta.x, 0f), right.delta);
        Assert.Equal(new Vector2(source.lastDelta.x, 0f), right.lastDelta);
        Assert.Equal(new Vector2(0.6f, -0.7f), source.axis);
        // Other hand sources come back as the original objects, and the handle 7 passes through
        // unchanged.
        Assert.Same(original[SteamVR_Input_Sources.LeftHand], wrapped[SteamVR_Input_Sources.LeftHand]);
        Assert.Same(original[SteamVR_Input_Sources.Any], wrapped[SteamVR_Input_Sources.Any]);
        Assert.Equal(7ul, wrapped.handle);
    }

    [Fact]
    public void Oculus_UnbindsRightStickY_LiftsWithTheThumbstick_AndRebindsOnDisable()
    {
        var scene = Active("ovr");
        var sc = scene.controller;
        // Forward was bound to right stick Y and is now unbound, while turning on right stick X
        // stays.
        Assert.Equal(Axis.None, sc.navigationForwardAxis);
        Assert.Equal(Axis.RightStickX, sc.navigationTurnAxis);
        var start = scene.head.control.position;
        scene.SetRightStick(0.5f, -1f);
        scene.Frames(30);
        Near(start - Vector3.up * 0.05f, scene.head.control.position);
        scene.SetToggle("Active", false);
        Assert.Equal(Axis.RightStickY, sc.navigationForwardAxis);
    }

    [Fact]
    public void Oculus_RebindsOnlyRightStickYAxesThatAreStillUnbound()
    {
        var scene = WithPlugin("ovr");
        var sc = scene.controller;
        // Up is put on right stick Y before enabling so the plugin unbinds it; the user then
        // rebinds up and sets side to None while active, and of these three only forward, still
        // unbound, gets right stick Y back.
        sc.navigationUpAxis = Axis.RightStickY;
        scene.SetToggle("Active", true);
        sc.navigationUpAxis = Axis.LeftStickY;
        sc.navigationSideAxis = Axis.None;
        scene.SetToggle("Active", false);
        Assert.Equal(Axis.LeftStickY, sc.navigationUpAxis);
        Assert.Equal(Axis.None, sc.navigationSideAxis);
        Assert.Equal(Axis.RightStickY, sc.navigationForwardAxis);
    }
}
