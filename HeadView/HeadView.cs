/*
 * Puts the view inside a Person atom's head and lets the camera steer that head. While active, the
 * native headControl is held kinematic and rotated every frame to follow the headset or desktop
 * camera, and the navigation rig is shifted so the camera sits midway between the eye bones.
 * Activate records each native setting it changes and Release writes them back; an exception
 * during use goes to FailDuringUse, which releases and unchecks Active. Update applies navigation,
 * lift and gaze, LateUpdate applies desktop mouse input and re-anchors, and a before-render (VR)
 * or pre-cull (desktop) hook anchors once more so the drawn frame matches. A coroutine keeps the
 * neck controller's states off, and snapshots store the toggles as JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MVR.FileManagementSecure;
using SimpleJSON;
using UnityEngine;
using UnityEngine.Events;

// Head and gaze controller.
// It drives the native headControl; no additional physics components are
// added to the skeleton.
public class HeadView : MVRScript
{
    /// <summary>
    /// The user-facing switch. It can stay true while _active is false, for example while a scene
    /// is loading, and Update then retries activation.
    /// </summary>
    private JSONStorableBool _activeJSON;
    /// <summary>
    /// Their callback only re-applies visibility while active; otherwise the values are read at the
    /// next activation.
    /// </summary>
    private JSONStorableBool _hideHeadJSON, _hideHairJSON, _showTongueJSON;
    private JSONStorableBool _viewRelativeRotationJSON;
    /// <summary>
    /// Created in Init; SetStatus ignores calls made before it exists.
    /// </summary>
    private JSONStorableString _status;
    private DAZCharacterSelector _geometry;
    private Transform _headBone, _leftEye, _rightEye;
    /// <summary>
    /// _rig is moved and turned to place the camera; _hmd is the centre camera's transform, which
    /// is the monitor camera on the desktop.
    /// </summary>
    private Transform _rig, _hmd;
    private FreeControllerV3 _head, _neck;
    private FreeControllerV3 _eyeTarget;
    private EyesControl _eyes;
    /// <summary>
    /// The native controllers' own chooser parameters, so modes are both changed and restored
    /// through the same storables.
    /// </summary>
    private JSONStorableStringChooser _headPositionState, _headRotationState;
    private JSONStorableBool _headDetachControl;
    private JSONStorableStringChooser _neckPositionState, _neckRotationState;
    private JSONStorableStringChooser _eyePositionState, _eyeLookMode;
    /// <summary>
    /// Values captured in Activate and written back by Release only while _stateCaptured is true.
    /// </summary>
    private string _savedHeadPositionState, _savedHeadRotationState;
    private bool _savedHeadPhysicsEnabled,
                 _savedHeadDetachControl;
    private string _savedNeckPositionState;
    private string _savedNeckRotationState;
    /// <summary>
    /// Each flag is true only when KeepNeckFree itself switched that neck state from On to Off, and
    /// only flagged states are restored.
    /// </summary>
    private bool _neckPositionChanged,
                 _neckRotationChanged,
                 _neckStatesSubscribed;
    private Coroutine _neckWatch;
    /// <summary>
    /// The root controller's pose when the neck states were last captured; a different pose makes
    /// KeepNeckFree take new restore targets.
    /// </summary>
    private Transform _poseAnchorRoot;
    private Vector3 _poseAnchorPosition;
    private Quaternion _poseAnchorRotation;
    private string _savedEyePositionState, _savedEyeLookMode;
    private Transform _savedEyeLookAt;
    private Vector3 _savedEyeTargetPosition;
    private Vector3 _savedRigPosition;
    private Quaternion _savedRigRotation;
    /// <summary>
    /// Rotation from the head bone's orientation to the headControl's. DriveHeadRotation multiplies
    /// the camera rotation by it, and because Activate turns the rig so the camera rotation equals
    /// the head pose, the first product reproduces the control's current rotation with no jump.
    /// </summary>
    private Quaternion _headControlOffset;
    private MeshVR.GlobalSceneOptions _sceneOptions;
    private bool _savedDisableNavigation;
    private GameObject _userHeadCollider;
    private bool _savedHeadColliderActive;
    /// <summary>
    /// Apply runs on activation, on toggle changes and when NeedsRefresh reports a geometry change;
    /// Restore runs on every Release.
    /// </summary>
    private readonly HeadViewVisibility _visibility = new HeadViewVisibility();
    /// <summary>
    /// _stateCaptured keeps Release from writing back values that were never saved, so Release can
    /// run repeatedly or before any activation.
    /// </summary>
    private bool _stateCaptured, _active, _beforeRenderRegistered;
    /// <summary>
    /// Each registration flag lets Release remove its handler exactly once.
    /// </summary>
    private bool _desktopBeforeCullRegistered;
    /// <summary>
    /// Cached HUD followers and the keys (selection, UI mode, HUD visibility) whose change makes
    /// SyncDesktopHUD rebuild the cache.
    /// </summary>
    private MoveAndRotateAsHUDAnchor[] _desktopHudFollowers;
    private Vector3[] _desktopHudLockedPositions;
    private Quaternion[] _desktopHudLockedRotations;
    private FreeControllerV3 _desktopHudSelection;
    private int _desktopHudMode;
    private bool _desktopHudVisible;
    private bool _desktop;
    private Quaternion _savedDesktopCameraRotation;
    /// <summary>
    /// Its trackedObject input source is used to read the right stick from the unwrapped SteamVR
    /// action.
    /// </summary>
    private MeshVR.SteamVRActivator _rightSteamController;
    /// <summary>
    /// Installed on the scene in place of its SteamVR actions; each keeps the replaced action as
    /// Original, which RightStickY reads and Release puts back.
    /// </summary>
    private HeadViewSteamVRAction _filteredFreeMove, _filteredFreeModeMove;
    private Transform _vrNavigationFrame;
    /// <summary>
    /// World matrix of the VR height-offset frame at the last anchor or navigation step;
    /// ApplyVRNavigation moves the head by the change since then.
    /// </summary>
    private Matrix4x4 _vrNavigationBaseline;
    private bool _vrNavigationBaselineValid, _vrNavigationCaptured;
    private bool _vrUsesOVR;
    private float _savedPlayerHeightAdjust;
    /// <summary>
    /// Navigation axis bindings before activation; an axis is put back only if it was RightStickY
    /// and is still None.
    /// </summary>
    private JoystickControl.Axis _savedForwardAxis,
                                 _savedSideAxis,
                                 _savedTurnAxis,
                                 _savedUpAxis;

    private const string SnapshotFolder = "Saves/PluginData/HeadView";
    private const string SnapshotExtension = "json";
    /// <summary>
    /// A full stick deflection or held key lifts 10 cm per second; at half deflection and 90 fps
    /// that is 0.5 × 0.1 / 90 ≈ 0.56 mm per frame.
    /// </summary>
    private const float LiftMetresPerSecond = 0.1f;

    public override void Init()
    {
        try
        {
            pluginLabelJSON.val = "Head and gaze";
            _status = new JSONStorableString("Status", "Ready. Enable «Active» in VR or on the desktop.");
            // Toggling Active runs SetActive; the hide toggles run VisibilityChanged.
            _activeJSON = new JSONStorableBool("Active", false, SetActive);
            _hideHeadJSON = new JSONStorableBool("Hide head and eyes", true, VisibilityChanged);
            _hideHairJSON = new JSONStorableBool("Hide hair", true, VisibilityChanged);
            _showTongueJSON = new JSONStorableBool("Show tongue", false, VisibilityChanged);
            _viewRelativeRotationJSON =
                new JSONStorableBool("RMB relative to view", false);
            RegisterBool(_activeJSON);
            RegisterBool(_hideHeadJSON);
            RegisterBool(_hideHairJSON);
            RegisterBool(_showTongueJSON);
            RegisterBool(_viewRelativeRotationJSON);

            CreateToggle(_activeJSON);
            CreateButton("Save").button.onClick.AddListener(OpenSaveSnapshotDialog);
            CreateButton("Load snapshot").button.onClick.AddListener(OpenLoadSnapshotDialog);
            CreateToggle(_viewRelativeRotationJSON);
            // The true argument puts these controls in the right-hand column.
            CreateToggle(_hideHeadJSON, true);
            CreateToggle(_hideHairJSON, true);
            CreateToggle(_showTongueJSON, true);
            var instructions = new JSONStorableString(
                "Instructions",
                "When enabled, the view starts between the eyes, facing in the direction of the " +
                "character's head. The current headset position becomes the reference. VR rotation " +
                "then turns the head.\n\n" +
                "VR: move the right stick forward / backward to raise / lower the head along the " +
                "world vertical axis (10 cm/s).\n\n" +
                "Desktop: POV starts with a level horizon and no camera roll. RMB + mouse rotates " +
                "relative to the world horizon. The «RMB relative to view» checkbox enables " +
                "rotation in the current screen plane. " +
                "Middle button (pressed scroll wheel) + mouse: left/right moves the head " +
                "relative to the view, up/down follows the world vertical. Z / X — up / down.\n\n" +
                "The head, eyelids, eyelashes, eyes and nostrils are hidden together, including " +
                "in mirrors. Hair and tongue are configured separately.\n\nEsc disables «Active». " +
                "Disabling it restores the camera, visibility, and previous controller modes. " +
                "The resulting head pose is preserved.");
            UIDynamicTextField text = CreateTextField(instructions, true);
            text.height = 410f;
            UIDynamicTextField statusText = CreateTextField(_status);
            statusText.height = 180f;

            // Only reports the problem here; FindReferences throws for the same condition when
            // activation is attempted.
            if (containingAtom == null || containingAtom.type != "Person")
                SetStatus("Add this plugin to a Person atom.");
        }
        catch (Exception e) { ReportError("Initialization", e); }
    }

    private void SetStatus(string value)
    {
        if (_status != null) _status.val = value;
    }

    private void ReportError(string operation, Exception e)
    {
        SetStatus(operation + ": " + e.Message);
        SuperController.LogError("Head and gaze — " + operation + ": " + e);
    }

    private void SetActive(bool value)
    {
        // Turning off always releases, even if activation never completed.
        if (!value) {
            Release();
            SetStatus("Disabled. Camera and previous settings restored.");
            return;
        }
        if (_active) return;
        // Unchecks without a callback so SetActive is not re-entered.
        if (!isActiveAndEnabled) {
            _activeJSON.valNoCallback = false;
            SetStatus("First enable the plugin itself in the Plugins list.");
            return;
        }
        // Active stays checked here, so Update calls SetActive again once loading has finished.
        if (SuperController.singleton.isLoading) {
            SetStatus("Waiting for the character and VR camera to load…");
            return;
        }
        try {
            Activate();
        } catch (Exception e) {
            // Activate may have changed native state before failing; Release undoes whatever
            // _stateCaptured shows was recorded.
            Release();
            _activeJSON.valNoCallback = false;
            ReportError("Could not enable", e);
        }
    }

    private void FindReferences()
    {
        // Resolves every native object the plugin drives and throws an InvalidOperationException
        // naming the first one missing. It runs on each activation, so references always match the
        // current atom and VR mode.
        var scene = SuperController.singleton;
        if (containingAtom == null || containingAtom.type != "Person")
            throw new InvalidOperationException("The plugin must be attached to a Person.");

        // Desktop means neither the OVR nor the OpenVR path is active.
        _desktop = !scene.isOVR && !scene.isOpenVR;
        if (!_desktop && scene.isOpenVR && scene.freeModeMoveAction == null)
            throw new InvalidOperationException("The SteamVR right-stick action is missing in VaM.");

        _rig = scene.navigationRig;
        Camera hmdCamera = _desktop
            ? scene.MonitorCenterCamera
            : (scene.isOVR ? scene.OVRCenterCamera : scene.ViveCenterCamera);
        _hmd = hmdCamera != null ? hmdCamera.transform : null;
        if (_rig == null || _hmd == null)
            throw new InvalidOperationException("VaM camera is not ready yet.");

        _rightSteamController = null;
        if (!_desktop && scene.isOpenVR) {
            _rightSteamController = scene.viveObjectRight != null
                ? scene.viveObjectRight.GetComponentInParent<MeshVR.SteamVRActivator>()
                : null;
            if (_rightSteamController == null || _rightSteamController.trackedObject == null)
                throw new InvalidOperationException("The native right SteamVR controller was not found.");
        }

        _head = containingAtom.GetStorableByID("headControl") as FreeControllerV3;
        _eyeTarget = containingAtom.GetStorableByID("eyeTargetControl") as FreeControllerV3;
        _eyes = containingAtom.GetStorableByID("Eyes") as EyesControl;
        _geometry = containingAtom.GetStorableByID("geometry") as DAZCharacterSelector;
        if (_head == null || _head.control == null || _eyeTarget == null ||
            _eyeTarget.control == null || _eyes == null)
            throw new InvalidOperationException("Built-in headControl, eyeTargetControl or Eyes not found.");
        if (_geometry == null || _geometry.selectedCharacter == null ||
            _geometry.selectedCharacter.skin == null)
            throw new InvalidOperationException("The character geometry has not loaded yet.");

        // Cleared first so a failed search cannot leave bones from an earlier activation.
        _headBone = _leftEye = _rightEye = null;
        Transform rescale2 = containingAtom.transform.Find("rescale2");
        if (rescale2 == null)
            throw new InvalidOperationException("The character's rescale2 skeleton was not found.");
        // Matches DAZBone names under rescale2; if a name occurs twice, the later match wins.
        foreach (var bone in rescale2.GetComponentsInChildren<DAZBone>()) {
            if (bone.name == "head") _headBone = bone.transform;
            else if (bone.name == "lEye") _leftEye = bone.transform;
            else if (bone.name == "rEye") _rightEye = bone.transform;
        }
        if (_headBone == null || _leftEye == null || _rightEye == null)
            throw new InvalidOperationException("Actual head, lEye, rEye bones not found.");

        _headPositionState = _head.GetStringChooserJSONParam("positionState");
        _headRotationState = _head.GetStringChooserJSONParam("rotationState");
        _headDetachControl = _head.GetBoolJSONParam("detachControl");
        // followWhenOffRB is the physical head rigidbody whose pose seeds the control in Activate.
        if (_head.followWhenOffRB == null || _headDetachControl == null)
            throw new InvalidOperationException("The physical head or native headControl attachment was not found.");

        _neck = containingAtom.GetStorableByID("neckControl") as FreeControllerV3;
        _neckPositionState = _neck != null ? _neck.GetStringChooserJSONParam("positionState") : null;
        _neckRotationState = _neck != null ? _neck.GetStringChooserJSONParam("rotationState") : null;
        if (_neck == null || _neck.control == null ||
            _neckPositionState == null || _neckRotationState == null)
            throw new InvalidOperationException("The native neckControl was not found for disabling neck fixation.");
        if (containingAtom.mainController == null)
            throw new InvalidOperationException("The character's root controller for the pose anchor was not found.");
        _poseAnchorRoot = containingAtom.mainController.transform;

        _eyePositionState = _eyeTarget.GetStringChooserJSONParam("positionState");
        _eyeLookMode = _eyes.GetStringChooserJSONParam("lookMode");
        if (_headPositionState == null || _headRotationState == null ||
            _eyePositionState == null || _eyeLookMode == null)
            throw new InvalidOperationException("Built-in head and gaze controller modes are unavailable.");
        _sceneOptions = MeshVR.GlobalSceneOptions.singleton;
        if (_sceneOptions == null)
            throw new InvalidOperationException("Scene navigation settings are not ready yet.");
        // In VR the height-adjust transform is the frame whose movement ApplyVRNavigation carries
        // over to the head.
        _vrNavigationFrame = _desktop ? null : scene.heightAdjustTransform;
        if (!_desktop && _vrNavigationFrame == null)
            throw new InvalidOperationException("The native HeightOffset for VR navigation was not found.");
    }

    private void Activate()
    {
        // Every lookup happens before anything is saved or changed, so a missing object aborts
        // without side effects.
        FindReferences();
        _savedRigPosition = _rig.position;
        _savedRigRotation = _rig.rotation;
        if (_desktop) _savedDesktopCameraRotation = _hmd.localRotation;
        _savedHeadPositionState = _headPositionState.val;
        _savedHeadRotationState = _headRotationState.val;
        _savedHeadPhysicsEnabled = _head.physicsEnabled;
        _savedHeadDetachControl = _headDetachControl.val;
        CaptureNeckPoseState();
        _savedEyePositionState = _eyePositionState.val;
        _savedEyeLookMode = _eyeLookMode.val;
        _savedEyeLookAt = _eyes.lookAt;
        _savedEyeTargetPosition = _eyeTarget.control.position;
        _savedDisableNavigation = _sceneOptions.disableNavigation;
        _userHeadCollider = UserPreferences.singleton != null &&
                            UserPreferences.singleton.headCollider != null
            ? UserPreferences.singleton.headCollider.gameObject
            : null;
        _savedHeadColliderActive = _userHeadCollider != null && _userHeadCollider.activeSelf;
        // Set before any native change, so an exception from here on still lets Release restore
        // everything saved above.
        _stateCaptured = true;

        // Places the control on the physical head first, so switching its states to On below does
        // not pull the head elsewhere.
        _head.control.position = _head.followWhenOffRB.position;
        _head.control.rotation = _head.followWhenOffRB.rotation;
        var headPose = _headBone.rotation;
        if (_desktop) {
            // The initial pose has no horizon bank, while the deliberate
            // pitch and yaw from the native head are preserved.
            var euler = headPose.eulerAngles;
            // Keeps pitch and yaw and drops roll: Euler (10, 30, 5) becomes (10, 30, 0).
            headPose = Quaternion.Euler(euler.x, euler.y, 0f);
        }
        // Camera rotation relative to the rig, which the rig turn below leaves unchanged.
        var cameraRotationInCharacter =
            Quaternion.Inverse(_rig.rotation) * _hmd.rotation;
        _headControlOffset = Quaternion.Inverse(headPose) * _head.control.rotation;
        if (_desktop) {
            // A seated desktop pose remains a physical body pose, but its
            // translation is intentionally owned by this plugin.
            _sceneOptions.disableNavigation = true;
        } else {
            // Captures navigation bindings before the rig is turned or anchored.
            CaptureVRNavigation();
        }
        // The user's head collider stays off while active; Release restores its previous
        // activeSelf.
        if (_userHeadCollider != null) _userHeadCollider.SetActive(false);

        _headPositionState.val = "On";
        _headRotationState.val = "On";
        // headControl normally disconnects followWhenOffRB and leaves it under
        // unconstrained physics. Temporarily switch that rigidbody to kinematic
        // and let the native drive own both translation and rotation, rather
        // than adding any extra physics components.
        _head.physicsEnabled = false;
        _headDetachControl.val = false;
        _eyePositionState.val = "On";
        // The eyes follow the eye target, which UpdateGaze keeps 2 m ahead of the camera.
        _eyes.lookAt = _eyeTarget.control;
        _eyeLookMode.val = "Target";
        ApplyVisibility();

        // New camera rotation = rig × camera-in-rig = headPose × inverse(c) × c = headPose, so the
        // view starts facing the head's direction.
        _rig.rotation = headPose * Quaternion.Inverse(cameraRotationInCharacter);
        _active = true;
        // Subscribing before KeepNeckFree means later chooser changes to the neck are switched off
        // at once.
        _neckPositionState.setCallbackFunction += NeckStateChanged;
        _neckRotationState.setCallbackFunction += NeckStateChanged;
        _neckStatesSubscribed = true;
        KeepNeckFree();
        // The coroutine also catches neck state changes that bypass the choosers.
        _neckWatch = StartCoroutine(WatchNeckPose());
        // The first frame's rotation, anchor and gaze are applied now instead of waiting for
        // Update.
        DriveHeadRotation();
        AnchorCamera();
        UpdateGaze();
        if (_desktop) {
            // hmd.localRotation is the authoritative desktop camera rotation and
            // is changed by LookInputModule in its own LateUpdate. The camera is
            // therefore anchored again right before this camera is culled.
            Camera.onPreCull += BeforeDesktopCameraCull;
            _desktopBeforeCullRegistered = true;
        } else {
            Application.onBeforeRender += BeforeRender;
            _beforeRenderRegistered = true;
        }
        SetStatus(_desktop
            ? "Active: desktop. RMB — rotate; middle button + mouse — head left/right relative to view and up/down; Z / X — up / down."
            : "Active: VR. Turn using the headset; move the head up/down by pushing the right stick forward/back.");
    }

    private void DriveHeadRotation()
    {
        // The camera rotation is applied on the left, so turning the camera 20° about world up
        // turns the control 20° about world up as well.
        _head.control.rotation = _hmd.rotation * _headControlOffset;
    }

    private void AnchorCamera()
    {
        // If a menu already changed the rig during this frame, replace that
        // older offset with the new reference position immediately.
        var eyeCenter = (_leftEye.position + _rightEye.position) * 0.5f;
        _rig.position += eyeCenter - _hmd.position;
        if (!_desktop) {
            // The baseline is retaken after the rig moves, so ApplyVRNavigation only sees changes
            // made between anchors.
            _vrNavigationBaseline = _vrNavigationFrame.localToWorldMatrix;
            _vrNavigationBaselineValid = true;
        }
    }

    private void UpdateGaze()
    {
        var eyeCenter = (_leftEye.position + _rightEye.position) * 0.5f;
        // Eye target 2 m along the camera's forward from the eye midpoint.
        _eyeTarget.control.position = eyeCenter + _hmd.forward * 2f;
    }

    /// <summary>
    /// Precondition: on the OpenVR path CaptureVRNavigation has already installed
    /// _filteredFreeModeMove and FindReferences has found the right controller.
    /// </summary>
    private float RightStickY()
    {
        if (SuperController.singleton.isOVR) {
            // Native isOVR movement maps the right thumbstick vertically to
            // Forward/Back.
            return OVRInput.Get(OVRInput.Axis2D.SecondaryThumbstick,
                                OVRInput.Controller.Touch).y;
        }
        // Reads the original SuperController.freeModeMoveAction for the
        // native right controller.
        return _filteredFreeModeMove.Original.GetAxis(
            _rightSteamController.trackedObject.inputSource).y;
    }

    private void CaptureVRNavigation()
    {
        var scene = SuperController.singleton;
        // Saves the values ReleaseVRNavigation writes back, and records which path was used so
        // that the same one is undone.
        _savedPlayerHeightAdjust = scene.playerHeightAdjust;
        _savedForwardAxis = scene.navigationForwardAxis;
        _savedSideAxis = scene.navigationSideAxis;
        _savedTurnAxis = scene.navigationTurnAxis;
        _savedUpAxis = scene.navigationUpAxis;
        _vrUsesOVR = scene.isOVR;
        _vrNavigationCaptured = true;

        // On OVR only bindings set to RightStickY are cleared, so native navigation cannot also
        // move on that stick axis.
        if (scene.isOVR) {
            // Remove only the right-stick vertical binding and keep the
            // other navigation axes bound.
            if (scene.navigationForwardAxis == JoystickControl.Axis.RightStickY)
                scene.navigationForwardAxis = JoystickControl.Axis.None;
            if (scene.navigationSideAxis == JoystickControl.Axis.RightStickY)
                scene.navigationSideAxis = JoystickControl.Axis.None;
            if (scene.navigationTurnAxis == JoystickControl.Axis.RightStickY)
                scene.navigationTurnAxis = JoystickControl.Axis.None;
            if (scene.navigationUpAxis == JoystickControl.Axis.RightStickY)
                scene.navigationUpAxis = JoystickControl.Axis.None;
        } else {
            // SteamVR freeMoveAction is separate from freeModeMoveAction, so
            // both are wrapped.
            _filteredFreeMove = new HeadViewSteamVRAction(scene.freeMoveAction);
            _filteredFreeModeMove = new HeadViewSteamVRAction(scene.freeModeMoveAction);
            // The wrappers replace the scene's actions until Release puts the originals back.
            scene.freeMoveAction = _filteredFreeMove;
            scene.freeModeMoveAction = _filteredFreeModeMove;
        }
    }

    private void ApplyVRNavigation()
    {
        // Desktop never records a baseline, and VR only has one after the first AnchorCamera.
        if (_desktop || !_vrNavigationBaselineValid) return;
        // Carry the native navigation's movement of the headset over to the head.
        Matrix4x4 current = _vrNavigationFrame.localToWorldMatrix;
        if (!SuperController.singleton.worldUIActivated) {
            // The headset position in the frame's local space is placed in the world under both
            // the current and the baseline matrix; the difference is how far navigation carried
            // that point. A frame moved 0.5 m forward without rotating gives a 0.5 m forward head
            // move.
            Vector3 head = _vrNavigationFrame.InverseTransformPoint(_hmd.position);
            MoveHead(
                current.MultiplyPoint3x4(head) -
                _vrNavigationBaseline.MultiplyPoint3x4(head));
        }
        // Updated even while world UI is open, so movement during that time is dropped rather than
        // applied later.
        _vrNavigationBaseline = current;
    }

    private void ReleaseVRNavigation()
    {
        if (!_vrNavigationCaptured) return;
        _vrNavigationCaptured = false;
        _vrNavigationBaselineValid = false;
        var scene = SuperController.singleton;
        // Restores an original only while the scene still holds this script's wrapper; a
        // replacement installed by other code is left alone.
        if (_filteredFreeMove != null &&
            scene.freeMoveAction == _filteredFreeMove)
            scene.freeMoveAction = _filteredFreeMove.Original;
        if (_filteredFreeModeMove != null &&
            scene.freeModeMoveAction == _filteredFreeModeMove)
            scene.freeModeMoveAction = _filteredFreeModeMove.Original;
        _filteredFreeMove = null;
        _filteredFreeModeMove = null;
        // An axis is restored only if it held RightStickY before and is still None, so bindings
        // changed meanwhile are kept.
        if (_vrUsesOVR) {
            if (scene.navigationForwardAxis == JoystickControl.Axis.None &&
                _savedForwardAxis == JoystickControl.Axis.RightStickY)
                scene.navigationForwardAxis = _savedForwardAxis;
            if (scene.navigationSideAxis == JoystickControl.Axis.None &&
                _savedSideAxis == JoystickControl.Axis.RightStickY)
                scene.navigationSideAxis = _savedSideAxis;
            if (scene.navigationTurnAxis == JoystickControl.Axis.None &&
                _savedTurnAxis == JoystickControl.Axis.RightStickY)
                scene.navigationTurnAxis = _savedTurnAxis;
            if (scene.navigationUpAxis == JoystickControl.Axis.None &&
                _savedUpAxis == JoystickControl.Axis.RightStickY)
                scene.navigationUpAxis = _savedUpAxis;
        }
        scene.playerHeightAdjust = _savedPlayerHeightAdjust;
    }

    private bool DesktopTyping()
    {
        var input = LookInputModule.singleton;
        // True while a text field has input focus; key and mouse control then pause.
        return input != null && input.inputFieldActive;
    }

    private float LiftInput()
    {
        // In VR the right stick's vertical value is the lift input.
        if (!_desktop) return RightStickY();
        // While Ctrl or Alt is held the result is 0, so key combinations that include Z or X do
        // not lift the head.
        if (DesktopTyping() || SuperController.singleton.worldUIActivated || Input.GetKey(KeyCode.LeftControl) ||
            Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftAlt) ||
            Input.GetKey(KeyCode.RightAlt)) return 0f;
        // Z gives +1, X gives -1, and both together cancel to 0.
        return (Input.GetKey(KeyCode.Z) ? 1f : 0f) - (Input.GetKey(KeyCode.X) ? 1f : 0f);
    }

    private void ApplyDesktopMouse()
    {
        // Holding the left mouse button suspends both rotation and head movement.
        if (!_desktop || Input.GetMouseButton(0)) return;
        if (SuperController.singleton.worldUIActivated || DesktopTyping()) return;
        float x = Input.GetAxisRaw("Mouse X"), y = Input.GetAxisRaw("Mouse Y");
        var input = LookInputModule.singleton;
        // Rotation is skipped while the mouse is over world UI, but middle-button movement is not.
        bool hoveringWorldUi = input != null && input.mouseRaycastHit;
        if (Input.GetMouseButton(1) && !hoveringWorldUi) {
            var yaw = Quaternion.AngleAxis(x * 2f, Vector3.up);
            var pitch = Quaternion.AngleAxis(-y * 2f, Vector3.right);
            // The default mode deliberately ignores the current roll. The
            // optional relative mode retains the screen plane of the view.
            _hmd.rotation = _viewRelativeRotationJSON.val
                ? _hmd.rotation * yaw * pitch
                : yaw * _hmd.rotation * pitch;
        }
        if (Input.GetMouseButton(2))
            // Left/right follows the view, up/down follows the world vertical.
            MoveHead((_hmd.right * x + Vector3.up * y) * 0.01f);
    }

    private void MoveHead(Vector3 delta)
    {
        // A zero delta leaves the control untouched.
        if (delta.sqrMagnitude == 0f) return;
        // Only the control position moves; its rotation stays as it is.
        _head.control.position += delta;
    }

    private void CaptureNeckPoseState()
    {
        // Records the root pose together with the neck states that Release treats as the user's
        // own, and forgets earlier switches.
        _poseAnchorPosition = _poseAnchorRoot.position;
        _poseAnchorRotation = _poseAnchorRoot.rotation;
        _savedNeckPositionState = _neck.currentPositionState.ToString();
        _savedNeckRotationState = _neck.currentRotationState.ToString();
        _neckPositionChanged = _neckRotationChanged = false;
    }

    private void NeckStateChanged(string value)
    {
        // Chooser callbacks from the neck are ignored after Release.
        if (_active) KeepNeckFree();
    }

    private void KeepNeckFree()
    {
        // Equals compares exactly, so any movement or turn of the root controller counts as a new
        // pose and its neck states become the restore targets.
        if (!_poseAnchorPosition.Equals(_poseAnchorRoot.position) ||
            !_poseAnchorRotation.Equals(_poseAnchorRoot.rotation)) {
            CaptureNeckPoseState();
        }
        // On is switched to Off and remembered for restoring; valNoCallback keeps the chooser in
        // sync without re-entering NeckStateChanged.
        if (_neck.currentPositionState == FreeControllerV3.PositionState.On) {
            _savedNeckPositionState = "On";
            _neckPositionChanged = true;
            _neck.SetPositionStateFromString("Off");
            _neckPositionState.valNoCallback = "Off";
        } else if (_neck.currentPositionState != FreeControllerV3.PositionState.Off) {
            _neckPositionChanged = false;
        }
        if (_neck.currentRotationState == FreeControllerV3.RotationState.On) {
            _savedNeckRotationState = "On";
            _neckRotationChanged = true;
            _neck.SetRotationStateFromString("Off");
            _neckRotationState.valNoCallback = "Off";
        } else if (_neck.currentRotationState != FreeControllerV3.RotationState.Off) {
            _neckRotationChanged = false;
        }
    }

    private IEnumerator WatchNeckPose()
    {
        // Rechecks every 0.25 s of real time, unaffected by time scale.
        while (_active) {
            yield return new WaitForSecondsRealtime(0.25f);
            if (!_active) yield break;
            // The try surrounds only the call, because C# does not allow yield inside a try with a
            // catch.
            try {
                KeepNeckFree();
            } catch (Exception e) {
                FailDuringUse(e);
                yield break;
            }
        }
    }

    public void Update()
    {
        // Escape unchecks Active through its callback, which releases.
        if (_activeJSON != null && _activeJSON.val && Input.GetKeyDown(KeyCode.Escape)) {
            _activeJSON.val = false;
            return;
        }
        if (!_active) {
            // Retries a pending activation once loading ends; a failed activation unchecks Active,
            // so it is not retried every frame.
            if (_activeJSON != null && _activeJSON.val && !SuperController.singleton.isLoading) SetActive(true);
            return;
        }

        try {
            ApplyVRNavigation();
            DriveHeadRotation();
            // Unscaled time keeps the lift speed independent of the scene's time scale.
            float lift = LiftInput() * LiftMetresPerSecond * Time.unscaledDeltaTime;
            MoveHead(Vector3.up * lift);
            UpdateGaze();
            // Re-hides when the visibility helper reports the character's geometry has changed.
            if (_visibility.NeedsRefresh(_geometry)) ApplyVisibility();
        }
        catch (Exception e) { FailDuringUse(e); }
    }

    public void LateUpdate()
    {
        if (!_active) return;
        try {
            // Mouse input may have changed the camera rotation, so rotation, anchor and gaze
            // follow it in the same frame.
            ApplyDesktopMouse();
            DriveHeadRotation();
            AnchorCamera();
            UpdateGaze();
        } catch (Exception e) { FailDuringUse(e); }
    }

    // Re-anchors the VR camera right before rendering.
    private void BeforeRender()
    {
        if (!_active) return;
        try { AnchorCamera(); }
        catch (Exception e) { FailDuringUse(e); }
    }

    // This runs after LookInputModule has authored hmd.localRotation. Keeping
    // the anchor in the camera's culling event means physics and the MonitorLens
    // / eye descendants read the same final state that this camera renders.
    private void BeforeDesktopCameraCull(Camera camera)
    {
        // Runs for every camera; only the culling of _hmd re-anchors.
        if (!_active || camera == null || camera.transform != _hmd) return;
        try {
            AnchorCamera();
            // The HUD is placed after the anchor because its position is computed from the moved
            // camera.
            SyncDesktopHUD();
        } catch (Exception e) { FailDuringUse(e); }
    }

    // Places the monitor-anchored HUD again after the camera has been
    // re-anchored; followers locked in place keep their pose.
    private void SyncDesktopHUD()
    {
        var scene = SuperController.singleton;
        // Runs only when the main HUD is anchored on the monitor and every needed object exists.
        if (!_desktop || scene.UIDisabled || !scene.MainHUDAnchoredOnMonitor ||
            scene.mainHUDAttachPoint == null || scene.MonitorUIAttachPoint == null ||
            scene.MonitorUIAnchor == null || scene.MonitorCenterCamera == null) return;
        var selected = scene.GetSelectedController();
        // Rebuilds the follower cache on first use and whenever selection, active UI mode or HUD
        // visibility changes.
        if (_desktopHudFollowers == null || selected != _desktopHudSelection ||
            _desktopHudMode != (int)scene.activeUI ||
            _desktopHudVisible != scene.MainHUDVisible) {
            var followers = new List<MoveAndRotateAsHUDAnchor>();
            // Gathers active followers across the scene, plus inactive ones under the main HUD and
            // the selected atom, without duplicates.
            AddDesktopHUDFollowers(followers,
                UnityEngine.Object.FindObjectsOfType<MoveAndRotateAsHUDAnchor>());
            if (scene.mainHUD != null)
                AddDesktopHUDFollowers(followers,
                    scene.mainHUD.GetComponentsInChildren<
                        MoveAndRotateAsHUDAnchor>(true));
            var selectedAtom = scene.GetSelectedAtom();
            if (selectedAtom != null)
                AddDesktopHUDFollowers(followers,
                    selectedAtom.GetComponentsInChildren<
                        MoveAndRotateAsHUDAnchor>(true));
            // Shallower followers come first, so parents are placed before their children.
            followers.Sort((a, b) =>
                HUDDepth(a.transform).CompareTo(HUDDepth(b.transform)));
            _desktopHudFollowers = followers.ToArray();
            _desktopHudLockedPositions = new Vector3[_desktopHudFollowers.Length];
            _desktopHudLockedRotations = new Quaternion[_desktopHudFollowers.Length];
            _desktopHudSelection = selected;
            _desktopHudMode = (int)scene.activeUI;
            _desktopHudVisible = scene.MainHUDVisible;
        }
        // Followers locked to world or player position have their pose recorded before the HUD
        // moves, and are put back below.
        for (int i = 0; i < _desktopHudFollowers.Length; i++) {
            var follower = _desktopHudFollowers[i];
            if (follower != null && follower.isActiveAndEnabled &&
                (follower.lockWorldPosition || follower.lockPlayerPosition)) {
                _desktopHudLockedPositions[i] = follower.transform.position;
                _desktopHudLockedRotations[i] = follower.transform.rotation;
            }
        }
        // Reproduces native SuperController.monitorUIUpdate despite its being
        // private and non-virtual: the lens camera is the MonitorCenterCamera.
        var ui = new Vector3(5f, scene.monitorUIYOffset + 60f,
            scene.MonitorCenterCamera.pixelHeight * 0.08f /
            scene.monitorUIScale / scene.fixedMonitorUIScale /
            scene.monitorCameraFOV * scene.worldScale);
        scene.MonitorUIAnchor.position = scene.MonitorCenterCamera.ScreenToWorldPoint(ui);
        scene.MoveMainHUD(scene.MonitorUIAttachPoint);
        HUDAnchor.SetAnchorsToReference();
        for (int i = 0; i < _desktopHudFollowers.Length; i++) {
            var follower = _desktopHudFollowers[i];
            if (follower == null || !follower.isActiveAndEnabled) continue;
            var anchor = HUDAnchor.GetAnchorTransform(follower.anchorNum);
            if (anchor == null) continue;
            if (follower.lockWorldPosition || follower.lockPlayerPosition) {
                follower.transform.position = _desktopHudLockedPositions[i];
                follower.transform.rotation = _desktopHudLockedRotations[i];
                continue;
            }
            // Unlocked followers take their anchor's position plus their offset and, if enabled,
            // its rotation.
            if (follower.MoveAsEnabled) follower.transform.position = anchor.position + follower.Offset;
            if (follower.RotateAsEnabled) follower.transform.rotation = anchor.rotation;
        }
    }

    private static void AddDesktopHUDFollowers(
        List<MoveAndRotateAsHUDAnchor> target, MoveAndRotateAsHUDAnchor[] source)
    {
        // Null entries and followers already in the list are skipped.
        for (int i = 0; i < source.Length; i++)
            if (source[i] != null && !target.Contains(source[i]))
                target.Add(source[i]);
    }

    private static int HUDDepth(Transform value)
    {
        // Counts ancestors, so a root transform has depth 0.
        int depth = 0;
        for (Transform parent = value.parent; parent != null; parent = parent.parent) ++depth;
        return depth;
    }

    private void FailDuringUse(Exception e)
    {
        // Restores everything first, then unchecks Active without a callback so SetActive does not
        // run Release again.
        Release();
        if (_activeJSON != null) _activeJSON.valNoCallback = false;
        ReportError("Operation interrupted by an error", e);
    }

    private void ApplyVisibility()
    {
        string error;
        // Arguments are hide head, hide tongue (the inverse of Show tongue) and hide hair; a
        // failure becomes an exception so callers take their release path.
        if (!_visibility.Apply(_geometry, _hideHeadJSON.val, !_showTongueJSON.val,
                               _hideHairJSON.val, out error))
            throw new InvalidOperationException(error);
    }

    private void VisibilityChanged(bool value)
    {
        // While inactive the new value is only stored and used at the next activation.
        if (!_active) return;
        try { ApplyVisibility(); }
        catch (Exception e) { FailDuringUse(e); }
    }

    private void Release()
    {
        // Safe to call any number of times: every step checks its own flag or reference.
        _active = false;
        if (_neckWatch != null) {
            StopCoroutine(_neckWatch);
            _neckWatch = null;
        }
        if (_neckStatesSubscribed) {
            _neckPositionState.setCallbackFunction -= NeckStateChanged;
            _neckRotationState.setCallbackFunction -= NeckStateChanged;
            _neckStatesSubscribed = false;
        }
        if (_beforeRenderRegistered) {
            Application.onBeforeRender -= BeforeRender;
            _beforeRenderRegistered = false;
        }
        if (_desktopBeforeCullRegistered) {
            Camera.onPreCull -= BeforeDesktopCameraCull;
            _desktopBeforeCullRegistered = false;
        }
        // Visibility and navigation are restored even when no state was captured.
        _visibility.Restore();
        ReleaseVRNavigation();
        if (!_stateCaptured) return;
        _stateCaptured = false;

        if (_head != null) {
            // Physics and detach are restored before the head choosers, and the head choosers
            // before the neck, as the comment below requires.
            _head.physicsEnabled = _savedHeadPhysicsEnabled;
            if (_headDetachControl != null) _headDetachControl.val = _savedHeadDetachControl;
            // Leave the head chooser immediately before restoring any managed
            // neck chooser, so an active neck state does not snap the head’s
            // runtime position and rotation while the head is still under
            // HeadView control.
            if (_headPositionState != null) _headPositionState.val = _savedHeadPositionState;
            if (_headRotationState != null) _headRotationState.val = _savedHeadRotationState;
        }
        if (_neck != null) {
            // A neck state is restored only if this script switched it and it is still Off, so a
            // choice made by the user meanwhile stays.
            if (_neckPositionChanged &&
                _neck.currentPositionState == FreeControllerV3.PositionState.Off) {
                _neck.SetPositionStateFromString(_savedNeckPositionState);
                _neckPositionState.valNoCallback = _savedNeckPositionState;
            }
            if (_neckRotationChanged &&
                _neck.currentRotationState == FreeControllerV3.RotationState.Off) {
                _neck.SetRotationStateFromString(_savedNeckRotationState);
                _neckRotationState.valNoCallback = _savedNeckRotationState;
            }
        }
        _neckPositionChanged = _neckRotationChanged = false;
        if (_eyeTarget != null && _eyeTarget.control != null) {
            // Eye target position is restored before its chooser.
            _eyeTarget.control.position = _savedEyeTargetPosition;
            if (_eyePositionState != null) _eyePositionState.val = _savedEyePositionState;
        }
        if (_eyes != null) {
            _eyes.lookAt = _savedEyeLookAt;
            if (_eyeLookMode != null) _eyeLookMode.val = _savedEyeLookMode;
        }
        if (_rig != null) {
            _rig.rotation = _savedRigRotation;
            _rig.position = _savedRigPosition;
        }
        // Undoes the desktop mouse rotation of the camera.
        if (_desktop && _hmd != null) _hmd.localRotation = _savedDesktopCameraRotation;
        // Cleared so the next activation rebuilds the HUD follower cache.
        _desktopHudFollowers = null;
        _desktopHudLockedPositions = null;
        _desktopHudLockedRotations = null;
        _desktopHudSelection = null;
        if (_desktop && _sceneOptions != null)
            _sceneOptions.disableNavigation = _savedDisableNavigation;
        if (_userHeadCollider != null)
            _userHeadCollider.SetActive(_savedHeadColliderActive);
    }

    public void OnDisable()
    {
        Release();
        // Status is changed only if Active was checked.
        if (_activeJSON != null && _activeJSON.val) SetStatus("Disabled. Camera and previous settings restored.");
        if (_activeJSON != null) _activeJSON.valNoCallback = false;
    }

    public void OnDestroy()
    {
        // Release skips anything already undone.
        Release();
    }

    private void OpenSaveSnapshotDialog()
    {
        try {
            // Creates the snapshot folder so the dialog can open in it.
            FileManagerSecure.CreateDirectory(SnapshotFolder);
            uFileBrowser.FileBrowser browser = SuperController.singleton.fileBrowserUI;
            browser.SetTitle("Save head and gaze snapshot");
            browser.fileRemovePrefix = null;
            browser.hideExtension = false;
            browser.keepOpen = false;
            // The dialog is shared; SaveSnapshot clears fileFormat again when it returns.
            browser.fileFormat = SnapshotExtension;
            browser.defaultPath = SnapshotFolder;
            browser.showDirs = true;
            browser.shortCuts = null;
            browser.browseVarFilesAsDirectories = false;
            browser.SetTextEntry(true);
            browser.Show(SaveSnapshot, true);
            browser.ActivateFileNameField();
        }
        catch (Exception e) { ReportError("Save dialog", e); }
    }

    private void OpenLoadSnapshotDialog()
    {
        try {
            FileManagerSecure.CreateDirectory(SnapshotFolder);
            List<ShortCut> shortcuts =
                FileManagerSecure.GetShortCutsForDirectory(SnapshotFolder, false, false, false, false);
            SuperController.singleton.GetMediaPathDialog(LoadSnapshot, SnapshotExtension,
                SnapshotFolder, false, true, false, null, false, shortcuts,
                true, false);
            SuperController.singleton.fileBrowserUI.SetTitle("Load head and gaze snapshot");
        }
        catch (Exception e) { ReportError("Load dialog", e); }
    }

    private void SaveSnapshot(string path)
    {
        // Cleared before the empty-path check, so cancelling resets it too.
        SuperController.singleton.fileBrowserUI.fileFormat = null;
        // An empty or null path means the dialog was cancelled.
        if (string.IsNullOrEmpty(path)) return;
        try {
            // Appends .json when missing: "pose" becomes "pose.json", while "pose.JSON" stays as
            // is.
            if (!path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) path += ".json";
            var data = new JSONClass();
            // LoadSnapshot rejects files without this exact format tag.
            data["format"] = "HeadView-1";
            data["active"].AsBool = _activeJSON.val;
            data["hideHead"].AsBool = _hideHeadJSON.val;
            data["hideHair"].AsBool = _hideHairJSON.val;
            data["showTongue"].AsBool = _showTongueJSON.val;
            data["viewRelativeRotation"].AsBool = _viewRelativeRotationJSON.val;
            // A per-save marker; reading the file back and finding it confirms that this save was
            // written.
            string marker = DateTime.UtcNow.Ticks.ToString();
            data["savedAt"] = marker;
            // MVRScript.SaveJSON always reports success, even when a file dialog's
            // overwrite callback is unavailable. Confirm the marker after saving.
            SaveJSON(data, path, delegate {
                JSONNode verified = LoadJSON(path);
                if (verified == null || verified["savedAt"].Value != marker)
                    SetStatus("Could not confirm that the snapshot was saved. See the VaM log for details.");
                else
                    SetStatus("Snapshot saved:\n" + path);
            }, delegate {
                SetStatus("Save canceled.");
            }, delegate(Exception e) {
                ReportError("Saving", e);
            });
        } catch (Exception e) { ReportError("Saving", e); }
    }

    private void LoadSnapshot(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try {
            JSONNode node = LoadJSON(path);
            // Files without the format tag change nothing.
            if (node == null || node["format"].Value != "HeadView-1") {
                SetStatus("The selected file is not a head and gaze snapshot.");
                return;
            }
            bool active = node["active"].AsBool;
            // Keep a snapshot that was saved while enabled deterministic even if
            // translation or visibility were adjusted before it was captured.
            if (!active) _activeJSON.val = false;
            _hideHeadJSON.valNoCallback = node["hideHead"].AsBool;
            // A missing hideHair counts as true and a missing viewRelativeRotation as false.
            _hideHairJSON.valNoCallback = node["hideHair"] == null || node["hideHair"].AsBool;
            _showTongueJSON.valNoCallback = node["showTongue"].AsBool;
            _viewRelativeRotationJSON.valNoCallback =
                node["viewRelativeRotation"] != null && node["viewRelativeRotation"].AsBool;
            // Set without callbacks and then applied once, rather than once per toggle.
            if (_active) ApplyVisibility();
            _activeJSON.val = active;
            // Activation can fail and uncheck Active, so success is reported only if Active still
            // holds the saved value.
            if (_activeJSON.val == active)
                SetStatus("Snapshot loaded. " + (_active ? "Control is active." : "Control disabled."));
        } catch (Exception e) {
            // While active, an error releases fully; otherwise it is only reported.
            if (_active) FailDuringUse(e);
            else ReportError("Loading snapshot", e);
        }
    }
}
