// Stand-in for the host application's plugin API (global namespace, MeshVR, MVR.FileManagementSecure,
// uFileBrowser): the classes and members that the plugin calls, working on the engine stand-in and
// the real file system. It draws no UI; HostScene builds the scene a user would have.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SimpleJSON;
using UnityEngine;
using UnityEngine.Events;
using Valve.VR;

/// <summary>
/// Each JSONStorable keeps its parameters by name in a dictionary, so registering a second
/// parameter with the same name replaces the first, and looking up an unknown or wrongly typed name
/// gives null. The bool and chooser setters call their callback only when the value changes, and
/// the chooser also ignores any value outside its choices; valNoCallback writes without calling
/// back. Creating a control only appends a record to MVRScript.ui, in order. GetMediaPathDialog
/// copies its options onto the controller's single FileBrowser and stores the callback there until
/// Choose takes it and clears it, so a later Choose without a new dialog calls nothing.
/// FreeControllerV3.LateUpdate copies the control's position and rotation onto followWhenOffRB for
/// each state that is On, unless detachControl is set.
/// </summary>
public class JSONStorableParam
{
    public string name;
}

public class JSONStorableBool : JSONStorableParam
{
    public delegate void SetBoolCallback(bool val);
    public SetBoolCallback setCallbackFunction;
    private bool _val;

    public JSONStorableBool(string name, bool startingValue, SetBoolCallback callback = null)
    {
        this.name = name;
        _val = startingValue;
        setCallbackFunction = callback;
    }

    public bool val
    {
        get { return _val; }
        set
        {
            if (_val == value) return;
            _val = value;
            if (setCallbackFunction != null) setCallbackFunction(value);
        }
    }

    public bool valNoCallback { get { return _val; } set { _val = value; } }
}

public class JSONStorableString : JSONStorableParam
{
    public string val;

    public JSONStorableString(string name, string startingValue)
    {
        this.name = name;
        val = startingValue;
    }
}

public class JSONStorableStringChooser : JSONStorableParam
{
    public delegate void SetStringCallback(string val);
    public SetStringCallback setCallbackFunction;
    public readonly List<string> choices;
    private string _val;

    public JSONStorableStringChooser(string name, List<string> choices, string startingValue, SetStringCallback callback)
    {
        this.name = name;
        this.choices = choices;
        _val = startingValue;
        setCallbackFunction = callback;
    }

    public string val
    {
        get { return _val; }
        set
        {
            if (_val == value || !choices.Contains(value)) return;
            _val = value;
            if (setCallbackFunction != null) setCallbackFunction(value);
        }
    }

    public string valNoCallback { get { return _val; } set { _val = value; } }
}

public class JSONStorable : MonoBehaviour
{
    private readonly Dictionary<string, JSONStorableParam> _params = new Dictionary<string, JSONStorableParam>();
    public string storeId;
    public Atom containingAtom;

    public void RegisterBool(JSONStorableBool param) { _params[param.name] = param; }
    public void RegisterStringChooser(JSONStorableStringChooser param) { _params[param.name] = param; }

    public JSONStorableBool GetBoolJSONParam(string paramName) { return Param(paramName) as JSONStorableBool; }
    public JSONStorableStringChooser GetStringChooserJSONParam(string paramName)
    {
        return Param(paramName) as JSONStorableStringChooser;
    }

    private JSONStorableParam Param(string paramName)
    {
        JSONStorableParam param;
        return _params.TryGetValue(paramName, out param) ? param : null;
    }
}

public class UIDynamic
{
    public string label;
    public float height;
}

public class UIDynamicToggle : UIDynamic
{
    public JSONStorableBool storable;
}

public class UIDynamicButton : UIDynamic
{
    public readonly UnityEngine.UI.Button button = new UnityEngine.UI.Button();
}

public class UIDynamicTextField : UIDynamic
{
    public JSONStorableString storable;
}

public class MVRScript : JSONStorable
{
    public readonly JSONStorableString pluginLabelJSON = new JSONStorableString("pluginLabel", "");
    // What the plugin put on its UI panel, in order.
    public readonly List<UIDynamic> ui = new List<UIDynamic>();

    public virtual void Init() { }

    public UIDynamicToggle CreateToggle(JSONStorableBool storable, bool rightSide = false)
    {
        return Add(new UIDynamicToggle { label = storable.name, storable = storable });
    }

    public UIDynamicButton CreateButton(string label, bool rightSide = false)
    {
        return Add(new UIDynamicButton { label = label });
    }

    public UIDynamicTextField CreateTextField(JSONStorableString storable, bool rightSide = false)
    {
        return Add(new UIDynamicTextField { label = storable.name, storable = storable });
    }

    private T Add<T>(T element) where T : UIDynamic
    {
        ui.Add(element);
        return element;
    }

    public void SaveJSON(JSONClass json, string path, UnityAction confirmCallback, UnityAction denyCallback,
        UnityAction<Exception> exceptionCallback)
    {
        try
        {
            File.WriteAllText(path, json.ToString());
        }
        catch (Exception e)
        {
            exceptionCallback(e);
            return;
        }
        confirmCallback();
    }

    public JSONNode LoadJSON(string path) { return JSONNode.Parse(File.ReadAllText(path)); }
}

public class Atom : MonoBehaviour
{
    public string type;
    public FreeControllerV3 mainController;

    public JSONStorable GetStorableByID(string storeId)
    {
        return GetComponentsInChildren<JSONStorable>(true).FirstOrDefault(s => s.storeId == storeId);
    }
}

public class FreeControllerV3 : JSONStorable
{
    public enum PositionState { On, Off, Following, Hold, Lock, ParentLink, PhysicsLink }
    public enum RotationState { On, Off, Following, Hold, Lock, LookAt, ParentLink, PhysicsLink }

    public Transform control;
    public Rigidbody followWhenOffRB;
    public bool physicsEnabled = true;
    public PositionState currentPositionState;
    public RotationState currentRotationState;

    public void SetPositionStateFromString(string state)
    {
        currentPositionState = (PositionState)Enum.Parse(typeof(PositionState), state);
    }

    public void SetRotationStateFromString(string state)
    {
        currentRotationState = (RotationState)Enum.Parse(typeof(RotationState), state);
    }

    // Stand-in for the physical link: an attached body follows its control on the axes that are On.
    public void LateUpdate()
    {
        JSONStorableBool detach = GetBoolJSONParam("detachControl");
        if (followWhenOffRB == null || (detach != null && detach.val)) return;
        if (currentPositionState == PositionState.On) followWhenOffRB.position = control.position;
        if (currentRotationState == RotationState.On) followWhenOffRB.rotation = control.rotation;
    }
}

public class EyesControl : JSONStorable
{
    public Transform lookAt;
}

public class DAZBone : MonoBehaviour { }

public class DAZCharacterSelector : JSONStorable
{
    public DAZCharacter selectedCharacter;
    public DAZHairGroup[] hairItems;
    public DAZClothingItem[] clothingItems;
}

public class DAZCharacter : MonoBehaviour
{
    public DAZSkinV2 skin;
}

public class DAZMesh : MonoBehaviour
{
    public bool[] materialsEnabled;
    public string[] materialNames;
    public Material[] materials;
    public bool renderSuspend;
}

public class DAZSkinV2 : MonoBehaviour
{
    public enum SkinMethod { Linear, DualQuaternion }

    public static bool staticDraw;
    public DAZMesh dazMesh;
    public bool[] materialsEnabled;
    public string[] materialNames;
    public Material[] GPUmaterials;
    public bool renderSuspend;
    public bool skin = true;
    public SkinMethod skinMethod;
}

public class DAZCharacterRun : MonoBehaviour
{
    public DAZSkinV2 skin;
}

public class DAZSkinWrap : MonoBehaviour
{
    public bool renderSuspend;
}

public class DAZDynamicItem : MonoBehaviour
{
    public enum BoneType { None, Head }
    public delegate void OnLoaded();

    public string uid, displayName;
    public string[] tagsArray;
    public BoneType drawRigidOnBoneType;
    public bool ready = true;
    public OnLoaded onLoadedHandlers;

    public bool active { get { return gameObject.activeSelf; } }
}

public class DAZHairGroup : DAZDynamicItem { }

public class DAZClothingItem : DAZDynamicItem { }

public class JoystickControl
{
    public enum Axis { None, LeftStickX, LeftStickY, RightStickX, RightStickY }
}

public class ShortCut
{
    public string displayName, path;
}

public class SuperController : MonoBehaviour
{
    public enum ActiveUI { None, MainMenu, SelectedOptions }

    public static SuperController singleton;
    public bool isLoading, isOVR, isOpenVR, worldUIActivated, UIDisabled;
    public bool MainHUDAnchoredOnMonitor = true, MainHUDVisible = true;
    public ActiveUI activeUI;
    public SteamVR_Action_Vector2 freeMoveAction, freeModeMoveAction;
    public Transform navigationRig, heightAdjustTransform, viveObjectRight;
    public Transform mainHUD, mainHUDAttachPoint, MonitorUIAttachPoint, MonitorUIAnchor;
    public Camera MonitorCenterCamera, OVRCenterCamera, ViveCenterCamera;
    public float playerHeightAdjust, monitorUIYOffset, monitorUIScale = 1f, fixedMonitorUIScale = 1f;
    public float monitorCameraFOV = 40f, worldScale = 1f;
    public JoystickControl.Axis navigationForwardAxis, navigationSideAxis, navigationTurnAxis, navigationUpAxis;
    public readonly uFileBrowser.FileBrowser fileBrowserUI = new uFileBrowser.FileBrowser();
    public FreeControllerV3 selectedController;
    public Atom selectedAtom;

    public static void LogError(string message) { Console.Error.WriteLine(message); }

    public FreeControllerV3 GetSelectedController() { return selectedController; }
    public Atom GetSelectedAtom() { return selectedAtom; }

    public void MoveMainHUD(Transform attachPoint)
    {
        mainHUD.position = attachPoint.position;
        mainHUD.rotation = attachPoint.rotation;
    }

    public void GetMediaPathDialog(uFileBrowser.FileBrowserCallback callback, string fileFormat, string folder,
        bool fullComputerBrowse, bool showDirs, bool keepOpen, string fileRemovePrefix, bool hideExtension,
        List<ShortCut> shortCuts, bool browseVarFilesAsDirectories, bool showInstallFolder)
    {
        var browser = fileBrowserUI;
        browser.fileFormat = fileFormat;
        browser.defaultPath = folder;
        browser.showDirs = showDirs;
        browser.keepOpen = keepOpen;
        browser.fileRemovePrefix = fileRemovePrefix;
        browser.hideExtension = hideExtension;
        browser.shortCuts = shortCuts;
        browser.browseVarFilesAsDirectories = browseVarFilesAsDirectories;
        browser.SetTextEntry(false);
        browser.Show(callback);
    }
}

public class UserPreferences : MonoBehaviour
{
    public static UserPreferences singleton;
    public Collider headCollider;
}

public class LookInputModule : MonoBehaviour
{
    public static LookInputModule singleton;
    public bool inputFieldActive, mouseRaycastHit;
}

// A HUD slot: it takes the pose of its reference point on the HUD when the anchors are set.
public class HUDAnchor : MonoBehaviour
{
    public int anchorNum;
    public Transform reference;

    public static void SetAnchorsToReference()
    {
        foreach (var anchor in FindObjectsOfType<HUDAnchor>())
        {
            if (anchor.reference == null) continue;
            anchor.transform.position = anchor.reference.position;
            anchor.transform.rotation = anchor.reference.rotation;
        }
    }

    public static Transform GetAnchorTransform(int anchorNum)
    {
        var anchor = FindObjectsOfType<HUDAnchor>().FirstOrDefault(a => a.anchorNum == anchorNum);
        return anchor == null ? null : anchor.transform;
    }
}

public class MoveAndRotateAsHUDAnchor : MonoBehaviour
{
    public int anchorNum;
    public bool lockWorldPosition, lockPlayerPosition, MoveAsEnabled = true, RotateAsEnabled = true;
    public Vector3 Offset;
}

namespace MeshVR
{
    public class GlobalSceneOptions : MonoBehaviour
    {
        public static GlobalSceneOptions singleton;
        public bool disableNavigation;
    }

    public class SteamVRActivator : MonoBehaviour
    {
        public SteamVR_Behaviour_Pose trackedObject;
    }
}

namespace MVR.FileManagementSecure
{
    // Paths are relative to the working directory, which plays the host's own folder.
    public static class FileManagerSecure
    {
        public static void CreateDirectory(string path) { Directory.CreateDirectory(path); }

        public static List<ShortCut> GetShortCutsForDirectory(string dir, bool allowNavigationAboveRegularDirectories,
            bool useFullPaths, bool generateAllFlattened, bool includeRegularDirsInFlattened)
        {
            var shortCuts = new List<ShortCut>();
            if (Directory.Exists(dir)) shortCuts.Add(new ShortCut { displayName = Path.GetFileName(dir), path = dir });
            return shortCuts;
        }
    }
}

namespace uFileBrowser
{
    public delegate void FileBrowserCallback(string path);

    // Keeps the plugin's callback until the user chooses a file or cancels.
    public class FileBrowser
    {
        public string title, fileRemovePrefix, fileFormat, defaultPath;
        public bool hideExtension, keepOpen, showDirs, browseVarFilesAsDirectories, textEntry, fileNameFieldActive;
        public List<ShortCut> shortCuts;
        public FileBrowserCallback callback;

        public void SetTitle(string value) { title = value; }
        public void SetTextEntry(bool value) { textEntry = value; }
        public void ActivateFileNameField() { fileNameFieldActive = true; }

        public void Show(FileBrowserCallback showCallback, bool changeDirectory = true)
        {
            callback = showCallback;
            fileNameFieldActive = false;
        }

        // The user's choice: a name in the browser's folder, a path, or "" to cancel.
        public void Choose(string nameOrPath)
        {
            var chosen = callback;
            callback = null;
            if (chosen == null) return;
            bool bareName = nameOrPath.Length > 0 && !nameOrPath.Contains("/");
            chosen(bareName ? defaultPath + "/" + nameOrPath : nameOrPath);
        }
    }
}
