// Stand-in for the host's scene and its user: builds what a user has loaded when adding a plugin (the
// navigation rig and cameras for desktop, SteamVR or Oculus, the HUD, the scene options and one atom,
// by default a Person), adds the plugin as the host does, and does what the user does on the host's
// UI. Built on the engine stand-in; shared by the example and the tests.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Valve.VR;

/// <summary>
/// Build resets the engine loop before creating anything. It then makes the host singletons, the
/// camera rig and HUD, and the atom with its main control, and for a Person also the bones, the
/// head, neck and eye-target controls, the eyes, the skin, three hair items and six clothing items.
/// Each item is switched by a selector toggle named "hair:" or "clothing:" plus its uid, whose
/// callback sets the item's game object active, and the Mask starts switched off. The SteamVR
/// actions and the right-hand tracked object exist only in openvr mode, so SetRightStick reaches
/// them only there, while the Oculus thumbstick is always set. AddPlugin must run before Status,
/// Field, SetToggle or Click, which search the plugin's recorded controls by label and throw when
/// none matches.
/// </summary>
public class HostScene
{
    public SuperController controller;
    public Atom atom;
    public Camera camera;
    public FreeControllerV3 head, neck, eyeTarget;
    public EyesControl eyes;
    public DAZCharacterSelector geometry;
    public DAZSkinV2 skin;
    public MoveAndRotateAsHUDAnchor follower, lockedFollower;
    public GameObject headCollider;
    public SteamVR_Action_Vector2 freeMoveAction, freeModeMoveAction;
    public MVRScript plugin;

    private static readonly List<string> PositionStates =
        System.Enum.GetNames(typeof(FreeControllerV3.PositionState)).ToList();
    private static readonly List<string> RotationStates =
        System.Enum.GetNames(typeof(FreeControllerV3.RotationState)).ToList();

    // mode: desktop, openvr or ovr.
    public static HostScene Build(string mode = "desktop", string atomType = "Person")
    {
        EngineLoop.Reset();
        var scene = new HostScene();
        scene.BuildHost(mode);
        scene.atom = New("Person", null, Vector3.zero).AddComponent<Atom>();
        scene.atom.type = atomType;
        scene.atom.mainController = scene.Controller("control", Vector3.zero, "On");
        if (atomType == "Person") scene.BuildPerson();
        scene.SetRightStick(0f, 0f);
        return scene;
    }

    private static GameObject New(string name, Transform parent, Vector3 localPosition)
    {
        var gameObject = new GameObject(name);
        gameObject.transform.SetParent(parent, false);
        gameObject.transform.localPosition = localPosition;
        return gameObject;
    }

    private static T Add<T>(string name, Transform parent = null) where T : Component, new()
    {
        return New(name, parent, Vector3.zero).AddComponent<T>();
    }

    private void BuildHost(string mode)
    {
        controller = SuperController.singleton = Add<SuperController>("SceneController");
        controller.isOpenVR = mode == "openvr";
        controller.isOVR = mode == "ovr";
        MeshVR.GlobalSceneOptions.singleton = Add<MeshVR.GlobalSceneOptions>("GlobalSceneOptions");
        LookInputModule.singleton = Add<LookInputModule>("EventSystem");
        // The user stands 2 m in front of the character, facing it.
        var rig = New("CameraRig", null, new Vector3(0f, 0f, 2f)).transform;
        rig.rotation = Quaternion.Euler(0f, 180f, 0f);
        controller.navigationRig = rig;
        controller.heightAdjustTransform = New("HeightOffset", rig, Vector3.zero).transform;
        controller.MonitorCenterCamera = CenterCamera("MonitorCenterCamera", mode == "desktop");
        controller.ViveCenterCamera = CenterCamera("ViveCenterCamera", mode == "openvr");
        controller.OVRCenterCamera = CenterCamera("OVRCenterCamera", mode == "ovr");
        camera = mode == "openvr" ? controller.ViveCenterCamera
            : mode == "ovr" ? controller.OVRCenterCamera : controller.MonitorCenterCamera;
        UserPreferences.singleton = Add<UserPreferences>("UserPreferences");
        headCollider = New("HeadCollider", camera.transform, Vector3.zero);
        UserPreferences.singleton.headCollider = headCollider.AddComponent<Collider>();

        // The HUD: the monitor anchor hangs from the monitor camera; one HUD slot, a follower, and a
        // locked follower on the HUD itself.
        controller.MonitorUIAnchor = New("MonitorUIAnchor", controller.MonitorCenterCamera.transform, Vector3.zero).transform;
        controller.MonitorUIAttachPoint = New("MonitorUIAttachPoint", controller.MonitorUIAnchor, Vector3.zero).transform;
        controller.mainHUDAttachPoint = New("MainHUDAttachPoint", rig, new Vector3(0f, 1.2f, 0.5f)).transform;
        controller.mainHUD = New("MainHUD", null, Vector3.zero).transform;
        var slot = Add<HUDAnchor>("HUDAnchor");
        slot.reference = New("AnchorPoint", controller.mainHUD, new Vector3(0.2f, -0.1f, 0f)).transform;
        follower = Add<MoveAndRotateAsHUDAnchor>("HUDFollower");
        follower.Offset = new Vector3(0f, 0.05f, 0f);
        lockedFollower = Add<MoveAndRotateAsHUDAnchor>("LockedHUDFollower", controller.mainHUD);
        lockedFollower.lockWorldPosition = true;
        lockedFollower.transform.position = new Vector3(1f, 1f, 1f);

        controller.navigationForwardAxis = JoystickControl.Axis.RightStickY;
        controller.navigationSideAxis = JoystickControl.Axis.LeftStickX;
        controller.navigationTurnAxis = JoystickControl.Axis.RightStickX;
        if (mode != "openvr") return;
        freeMoveAction = controller.freeMoveAction = SteamVR_Action_Vector2.Create("/actions/default/in/FreeMove", 1ul);
        freeModeMoveAction = controller.freeModeMoveAction =
            SteamVR_Action_Vector2.Create("/actions/default/in/FreeModeMove", 2ul);
        var hand = New("Controller (right)", controller.heightAdjustTransform, new Vector3(0.2f, 1.1f, 0.3f));
        hand.AddComponent<MeshVR.SteamVRActivator>().trackedObject = hand.AddComponent<SteamVR_Behaviour_Pose>();
        hand.GetComponent<SteamVR_Behaviour_Pose>().inputSource = SteamVR_Input_Sources.RightHand;
        controller.viveObjectRight = New("viveObjectRight", hand.transform, Vector3.zero).transform;
    }

    private Camera CenterCamera(string name, bool enabled)
    {
        var c = Add<Camera>(name, controller.heightAdjustTransform);
        c.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        c.enabled = enabled;
        return c;
    }

    private FreeControllerV3 Controller(string id, Vector3 position, string state)
    {
        var c = Add<FreeControllerV3>(id, atom.transform);
        c.storeId = id;
        c.containingAtom = atom;
        c.control = c.transform;
        c.transform.position = position;
        c.SetPositionStateFromString(state);
        c.SetRotationStateFromString(state);
        c.RegisterStringChooser(new JSONStorableStringChooser("positionState", PositionStates, state, c.SetPositionStateFromString));
        c.RegisterStringChooser(new JSONStorableStringChooser("rotationState", RotationStates, state, c.SetRotationStateFromString));
        c.RegisterBool(new JSONStorableBool("detachControl", false));
        return c;
    }

    private void BuildPerson()
    {
        // The character faces +z; its head is turned and rolled a little, as a posed head is.
        var rescale2 = New("rescale2", atom.transform, Vector3.zero).transform;
        var hip = New("hip", rescale2, new Vector3(0f, 1f, 0f));
        hip.AddComponent<DAZBone>();
        var headBone = New("head", hip.transform, new Vector3(0f, 0.6f, 0f));
        headBone.AddComponent<DAZBone>();
        headBone.transform.localRotation = Quaternion.Euler(10f, 20f, 8f);
        New("lEye", headBone.transform, new Vector3(-0.032f, 0.06f, 0.09f)).AddComponent<DAZBone>();
        New("rEye", headBone.transform, new Vector3(0.032f, 0.06f, 0.09f)).AddComponent<DAZBone>();

        head = Controller("headControl", headBone.transform.position, "Off");
        head.transform.rotation = headBone.transform.rotation;
        head.followWhenOffRB = headBone.AddComponent<Rigidbody>();
        neck = Controller("neckControl", new Vector3(0f, 1.5f, 0f), "On");
        eyeTarget = Controller("eyeTargetControl", new Vector3(0f, 1.7f, 1f), "Off");
        eyes = Add<EyesControl>("Eyes", atom.transform);
        eyes.storeId = "Eyes";
        eyes.lookAt = camera.transform;
        eyes.RegisterStringChooser(new JSONStorableStringChooser("lookMode",
            new List<string> { "None", "Player", "Target", "Custom" }, "Player", null));

        geometry = Add<DAZCharacterSelector>("geometry", atom.transform);
        geometry.storeId = "geometry";
        geometry.selectedCharacter = Character("Female");
        geometry.hairItems = new DAZHairGroup[]
        {
            Item<DAZHairGroup, Renderer>("ScalpHair"),
            Item<DAZHairGroup, DAZMesh>("Eyebrows"),
            Item<DAZHairGroup, Renderer>("BodyHair", "torso"),
        };
        geometry.clothingItems = new DAZClothingItem[]
        {
            Item<DAZClothingItem, Renderer>("Glasses", "glasses"),
            Item<DAZClothingItem, DAZSkinWrap>("Cap"),
            Item<DAZClothingItem, DAZMesh>("Wig"),
            Item<DAZClothingItem, DAZSkinWrap>("Shirt", "torso"),
            Item<DAZClothingItem, Renderer>("Mask", "face"),
            Item<DAZClothingItem, Renderer>("NoseRing"),
        };
        geometry.clothingItems[1].drawRigidOnBoneType = DAZDynamicItem.BoneType.Head;
        SetItem("Mask", false);
        skin = geometry.selectedCharacter.skin;
    }

    // A character whose skin draws through the GPU; its base mesh has arrays of its own.
    public DAZCharacter Character(string name)
    {
        string[] slots = { "Face", "Lips", "Teeth", "Tongue", "Irises", "Sclera", "Eyelashes", "Torso", "Arms" };
        var character = Add<DAZCharacter>(name, geometry.transform);
        var s = Add<DAZSkinV2>("skin", character.transform);
        s.dazMesh = s.gameObject.AddComponent<DAZMesh>();
        s.materialNames = (string[])slots.Clone();
        s.materialsEnabled = slots.Select(n => true).ToArray();
        s.GPUmaterials = slots.Select(n => new Material(n)).ToArray();
        s.dazMesh.materialNames = (string[])slots.Clone();
        s.dazMesh.materialsEnabled = slots.Select(n => true).ToArray();
        s.dazMesh.materials = slots.Select(n => new Material(n)).ToArray();
        character.gameObject.AddComponent<DAZCharacterRun>().skin = s;
        character.skin = s;
        return character;
    }

    // An item with one drawing part, and the selector's toggle that switches it.
    private TItem Item<TItem, TPart>(string uid, params string[] tags)
        where TItem : DAZDynamicItem, new() where TPart : Component, new()
    {
        var item = Add<TItem>(uid, geometry.transform);
        item.uid = item.displayName = uid;
        item.tagsArray = tags;
        Add<TPart>("part", item.transform);
        string prefix = item is DAZHairGroup ? "hair:" : "clothing:";
        geometry.RegisterBool(new JSONStorableBool(prefix + uid, true, on => item.gameObject.SetActive(on)));
        return item;
    }

    // Adds the plugin to the atom and starts it, as the host does.
    public T AddPlugin<T>() where T : MVRScript, new()
    {
        var script = atom.gameObject.AddComponent<T>();
        script.containingAtom = atom;
        script.Init();
        plugin = script;
        return script;
    }

    public string Status { get { return Field("Status").val; } }

    public JSONStorableString Field(string label)
    {
        return plugin.ui.OfType<UIDynamicTextField>().First(f => f.label == label).storable;
    }

    public void SetToggle(string label, bool on)
    {
        plugin.ui.OfType<UIDynamicToggle>().First(t => t.label == label).storable.val = on;
    }

    public void Click(string label)
    {
        plugin.ui.OfType<UIDynamicButton>().First(b => b.label == label).button.onClick.Invoke();
    }

    public void Frames(int count) { EngineLoop.Run(count); }

    // A hair or clothing item switched on or off in the character's UI.
    public void SetItem(string uid, bool on)
    {
        (geometry.GetBoolJSONParam("hair:" + uid) ?? geometry.GetBoolJSONParam("clothing:" + uid)).val = on;
    }

    public DAZDynamicItem[] Items
    {
        get { return geometry.hairItems.Cast<DAZDynamicItem>().Concat(geometry.clothingItems).ToArray(); }
    }

    // The items the user cannot see: a part's renderer off, or its skin wrap or mesh suspended.
    public IEnumerable<string> HiddenItems()
    {
        return Items.Where(item => item.GetComponentsInChildren<Renderer>(true).Any(r => !r.enabled) ||
            item.GetComponentsInChildren<DAZSkinWrap>(true).Any(w => w.renderSuspend) ||
            item.GetComponentsInChildren<DAZMesh>(true).Any(m => m.renderSuspend)).Select(item => item.uid);
    }

    // Where the user holds the right stick, on whichever VR system is in use.
    public void SetRightStick(float x, float y)
    {
        var value = new Vector2(x, y);
        OVRInput.Set(OVRInput.Axis2D.SecondaryThumbstick, value);
        if (freeMoveAction == null) return;
        freeMoveAction[SteamVR_Input_Sources.RightHand].SetAxis(value);
        freeModeMoveAction[SteamVR_Input_Sources.RightHand].SetAxis(value);
    }
}
