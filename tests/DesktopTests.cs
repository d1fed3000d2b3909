using System.Linq;
using UnityEngine;
using Xunit;
using static Scenes;
using PositionState = FreeControllerV3.PositionState;
using RotationState = FreeControllerV3.RotationState;

public class DesktopTests
{
    [Fact]
    public void Init_ShowsTheUiOnAPerson_AndRefusesAnotherAtom()
    {
        var scene = WithPlugin();
        Assert.Equal("Active,Save,Load snapshot,RMB relative to view,Hide head and eyes,Hide hair,Show tongue,Instructions,Status",
            string.Join(",", scene.plugin.ui.Select(u => u.label)));
        Assert.StartsWith("Ready.", scene.Status);

        var other = WithPlugin("desktop", "Empty");
        Assert.Equal("Add this plugin to a Person atom.", other.Status);
        Refused(other, "Could not enable: The plugin must be attached to a Person.");
    }

    [Fact]
    public void Active_TakesTheHeadAndGaze_AndStartsTheViewBetweenTheEyesWithNoRoll()
    {
        var scene = WithPlugin();
        scene.head.GetBoolJSONParam("detachControl").val = true;
        scene.SetToggle("Active", true);
        scene.Frames(1);

        Assert.Equal(PositionState.On, scene.head.currentPositionState);
        Assert.Equal(RotationState.On, scene.head.currentRotationState);
        Assert.False(scene.head.physicsEnabled);
        Assert.False(scene.head.GetBoolJSONParam("detachControl").val);
        Assert.Equal(PositionState.On, scene.eyeTarget.currentPositionState);
        Assert.Equal("Target", scene.eyes.GetStringChooserJSONParam("lookMode").val);
        Assert.Same(scene.eyeTarget.control, scene.eyes.lookAt);
        Assert.False(scene.headCollider.activeSelf);
        Assert.True(MeshVR.GlobalSceneOptions.singleton.disableNavigation);
        var view = scene.camera.transform;
        Near(EyeCenter(scene), view.position);
        // The head is posed at (10, 20, 8): its pitch and yaw are kept, its roll is not.
        Same(Quaternion.Euler(10f, 20f, 0f), view.rotation);
        Near(EyeCenter(scene) + view.forward * 2f, scene.eyeTarget.control.position);
        Assert.StartsWith("Active: desktop.", scene.Status);
    }

    [Fact]
    public void Active_WhileThePluginIsDisabled_FailsAndGoesBackOff()
    {
        var scene = WithPlugin();
        scene.plugin.enabled = false;
        Refused(scene, "First enable the plugin itself in the Plugins list.");
    }

    [Fact]
    public void Active_WhileTheSceneLoads_WaitsThenActivatesByItself()
    {
        var scene = WithPlugin();
        scene.controller.isLoading = true;
        scene.SetToggle("Active", true);
        scene.Frames(3);
        Assert.Equal("Waiting for the character and VR camera to load…", scene.Status);
        Assert.True(scene.head.physicsEnabled);
        scene.controller.isLoading = false;
        scene.Frames(1);
        Assert.StartsWith("Active: desktop.", scene.Status);
        Assert.False(scene.head.physicsEnabled);
    }

    [Fact]
    public void DesktopControls_TurnTheViewAndHead_MoveAndLiftTheHead()
    {
        var scene = Active();
        var view = scene.camera.transform;
        var head = scene.head.control;
        var turn = Quaternion.AngleAxis(10f, Vector3.up);
        Quaternion viewBefore = view.rotation, headBefore = head.rotation;
        Hold(1, 5f, 0f);
        scene.Frames(1);
        Input.SetMouseButton(1, false);
        // 2° per unit of mouse, around the world vertical.
        Same(turn * viewBefore, view.rotation);
        Same(turn * headBefore, head.rotation);

        var start = head.position;
        Hold(2, 10f, 5f);
        scene.Frames(1);
        Input.SetMouseButton(2, false);
        Near(start + view.right * 0.1f + Vector3.up * 0.05f, head.position);

        start = head.position;
        Input.SetKey(KeyCode.Z, true);
        scene.Frames(60);
        Input.SetKey(KeyCode.Z, false);
        Near(start + Vector3.up * 0.1f, head.position);
        Input.SetKey(KeyCode.X, true);
        scene.Frames(30);
        Near(start + Vector3.up * 0.05f, head.position);
    }

    [Fact]
    public void RmbRelativeToView_TurnsInTheViewPlane()
    {
        var scene = Active();
        scene.SetToggle("RMB relative to view", true);
        var before = scene.camera.transform.rotation;
        Hold(1, 5f, 0f);
        scene.Frames(1);
        Same(before * Quaternion.AngleAxis(10f, Vector3.up), scene.camera.transform.rotation);
    }

    // Z lifts and right button turns, unless what the user is doing belongs to something else.
    [Theory]
    [InlineData("typing", true, true)]
    [InlineData("world UI", true, true)]
    [InlineData("ctrl", true, false)]
    [InlineData("alt", true, false)]
    [InlineData("left button", false, true)]
    [InlineData("over UI", false, true)]
    public void Controls_AreIgnored_WhileTheInputBelongsElsewhere(string condition, bool liftIgnored, bool turnIgnored)
    {
        var scene = Active();
        if (condition == "typing") LookInputModule.singleton.inputFieldActive = true;
        if (condition == "world UI") scene.controller.worldUIActivated = true;
        if (condition == "ctrl") Input.SetKey(KeyCode.LeftControl, true);
        if (condition == "alt") Input.SetKey(KeyCode.RightAlt, true);
        if (condition == "left button") Input.SetMouseButton(0, true);
        if (condition == "over UI") LookInputModule.singleton.mouseRaycastHit = true;
        float y = scene.head.control.position.y;
        var rotation = scene.camera.transform.rotation;
        Input.SetKey(KeyCode.Z, true);
        Hold(1, 5f, 0f);
        scene.Frames(1);
        Assert.Equal(liftIgnored, scene.head.control.position.y == y);
        Assert.Equal(turnIgnored, scene.camera.transform.rotation.Equals(rotation));
    }

    [Fact]
    public void Neck_IsSetOffWhileActive_EvenWhenTurnedOnAgain_AndGoesBackOn()
    {
        var scene = Active();
        Assert.Equal(PositionState.Off, scene.neck.currentPositionState);
        Assert.Equal(RotationState.Off, scene.neck.currentRotationState);
        scene.neck.GetStringChooserJSONParam("positionState").val = "On";
        Assert.Equal(PositionState.Off, scene.neck.currentPositionState);
        scene.SetToggle("Active", false);
        Assert.Equal(PositionState.On, scene.neck.currentPositionState);
        Assert.Equal(RotationState.On, scene.neck.currentRotationState);
    }

    [Fact]
    public void Neck_StateTheUserPicked_IsLeftAloneOnDisable()
    {
        var scene = Active();
        scene.neck.GetStringChooserJSONParam("rotationState").val = "Lock";
        scene.SetToggle("Active", false);
        Assert.Equal(RotationState.Lock, scene.neck.currentRotationState);
        Assert.Equal(PositionState.On, scene.neck.currentPositionState);
    }

    [Fact]
    public void DesktopHud_FollowsTheMovedCamera_ExceptLockedFollowers()
    {
        var scene = Active();
        var follower = scene.follower.transform.position;
        var view = scene.camera.transform.position;
        Input.SetKey(KeyCode.Z, true);
        scene.Frames(30);
        var moved = scene.camera.transform.position - view;
        Assert.True(moved.magnitude > 0.04f);
        Near(follower + moved, scene.follower.transform.position);
        Near(HUDAnchor.GetAnchorTransform(0).position + scene.follower.Offset, scene.follower.transform.position);
        Near(new Vector3(1f, 1f, 1f), scene.lockedFollower.transform.position);
    }

    [Theory]
    [InlineData("toggle")]
    [InlineData("Esc")]
    [InlineData("plugin disabled")]
    [InlineData("plugin removed")]
    public void Disabling_RestoresWhatWasCaptured_AndKeepsTheHeadPose(string how)
    {
        var scene = WithPlugin();
        var rig = scene.controller.navigationRig;
        Vector3 rigPosition = rig.position, target = scene.eyeTarget.control.position;
        Quaternion rigRotation = rig.rotation, view = scene.camera.transform.localRotation;
        scene.head.GetBoolJSONParam("detachControl").val = true;
        scene.SetToggle("Active", true);
        Hold(1, 5f, 3f);
        Input.SetKey(KeyCode.Z, true);
        scene.Frames(10);
        Input.SetKey(KeyCode.Z, false);
        var headPose = scene.head.control.position;

        if (how == "toggle") scene.SetToggle("Active", false);
        if (how == "Esc") { Input.SetKey(KeyCode.Escape, true); scene.Frames(1); }
        if (how == "plugin disabled") scene.plugin.enabled = false;
        if (how == "plugin removed") Object.Destroy(scene.plugin);

        Assert.Equal("Disabled. Camera and previous settings restored.", scene.Status);
        Assert.False(IsActive(scene));
        Near(rigPosition, rig.position);
        Same(rigRotation, rig.rotation);
        Same(view, scene.camera.transform.localRotation);
        Assert.Equal(PositionState.Off, scene.head.currentPositionState);
        Assert.True(scene.head.physicsEnabled);
        Assert.True(scene.head.GetBoolJSONParam("detachControl").val);
        Assert.Equal(PositionState.On, scene.neck.currentPositionState);
        Assert.Equal(PositionState.Off, scene.eyeTarget.currentPositionState);
        Near(target, scene.eyeTarget.control.position);
        Assert.Equal("Player", scene.eyes.GetStringChooserJSONParam("lookMode").val);
        Assert.Same(scene.camera.transform, scene.eyes.lookAt);
        Assert.False(MeshVR.GlobalSceneOptions.singleton.disableNavigation);
        Assert.True(scene.headCollider.activeSelf);
        Assert.Equal("", HiddenSlots(scene) + HiddenItems(scene));
        Near(headPose, scene.head.control.position);
    }
}
