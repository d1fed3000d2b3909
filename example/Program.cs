// Plays the host application's part: builds the scene, adds HeadView to the atom, then does what the
// user types, one command a line (see README.md), running frames of 1/60 s.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Valve.VR;

/// <summary>
/// Builds a scene from the command-line arguments, adds HeadView, prints the plugin's controls and
/// its status, then reads standard input until it ends or a quit command arrives. Run sends each
/// line to a HostScene action or to the input state, and the `scene` object is the only state that
/// persists between lines. Simulated time advances only through the frames and tap commands, so
/// key, mouse and stick settings take effect at the next frame that runs. A failing command prints
/// its error, and the loop moves on to the next line.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        // The first argument chooses the mode (desktop, openvr or ovr) and the second the atom
        // type, for example "openvr" alone gives a SteamVR scene with a Person.
        var scene = HostScene.Build(args.Length > 0 ? args[0] : "desktop", args.Length > 1 ? args[1] : "Person");
        scene.AddPlugin<HeadView>();
        // Each control prints as its type name without the UIDynamic prefix, so a UIDynamicToggle
        // labelled Follow prints as "Toggle: Follow".
        foreach (var element in scene.plugin.ui)
            Console.WriteLine(element.GetType().Name.Replace("UIDynamic", "") + ": " + element.label);
        Console.WriteLine("Status: " + scene.Status);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // The # test runs on the untrimmed line, so only a # in the first column marks a
            // comment; an indented # line reaches Run and prints unknown command.
            if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
            try
            {
                // Words are split on single spaces, so two spaces in a row give an empty word. Run
                // returns false only for quit.
                if (!Run(scene, line.Trim().Split(' '))) return 0;
            }
            catch (Exception e)
            {
                // A missing word, an unparsable number or a label that matches no control (First
                // throws) ends up here, so one bad line never ends the session.
                Console.WriteLine("? " + e.Message);
            }
        }
        return 0;
    }

    private static bool Run(HostScene scene, string[] w)
    {
        string rest = string.Join(" ", w.Skip(1));
        string last = w[w.Length - 1];
        // on is true only when the last word is exactly "on"; "off", "yes" or anything else means
        // false.
        bool on = last == "on";
        switch (w[0])
        {
            // The label is every word between the command and the last word: "set Follow head on"
            // sets the toggle "Follow head" to true.
            case "set": scene.SetToggle(string.Join(" ", w.Skip(1).Take(w.Length - 2)), on); break;
            case "click": scene.Click(rest); break;
            // A bare name is taken inside the browser's folder, while a name that contains a slash
            // is passed on as it is.
            case "choose": scene.controller.fileBrowserUI.Choose(rest); break;
            // An empty choice reaches the plugin's callback unchanged, which is the browser's way
            // to cancel.
            case "cancel": scene.controller.fileBrowserUI.Choose(""); break;
            case "hold": case "release": Press(w[1], w[0] == "hold"); break;
            // The key is down for exactly one frame. The release is only seen at the next frame
            // that runs.
            case "tap": Press(w[1], true); scene.Frames(1); Press(w[1], false); break;
            case "mouse": Input.SetAxis("Mouse X", Number(w[1])); Input.SetAxis("Mouse Y", Number(w[2])); break;
            case "stick": scene.SetRightStick(Number(w[1]), Number(w[2])); break;
            case "frames": scene.Frames(int.Parse(w[1])); break;
            case "neck":
                // These go through the chooser setters, so a state name that is not in the enum,
                // or the current one, does nothing.
                scene.neck.GetStringChooserJSONParam("positionState").val = w[1];
                scene.neck.GetStringChooserJSONParam("rotationState").val = w[2];
                break;
            case "item": scene.SetItem(w[1], on); break;
            case "navigate":
                // Moves HeightOffset relative to the rig: "navigate 0 0.1 0" raises the camera by
                // 0.1.
                scene.controller.heightAdjustTransform.localPosition += new Vector3(Number(w[1]), Number(w[2]), Number(w[3]));
                break;
            case "flag": SetFlag(scene, w[1], on); break;
            case "plugin":
                // Any word other than remove or enable, for example disable, sets enabled to
                // false.
                if (w[1] == "remove") UnityEngine.Object.Destroy(scene.plugin);
                else scene.plugin.enabled = w[1] == "enable";
                break;
            case "show": Show(scene); break;
            case "quit": return false;
            default: Console.WriteLine("? unknown command: " + w[0]); break;
        }
        return true;
    }

    /// <summary>
    /// Invariant culture makes "0.5" parse the same on every system locale.
    /// </summary>
    private static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }

    // A key by its name (Z, X, Escape, LeftControl, …), or mouse0 / mouse1 / mouse2.
    private static void Press(string key, bool down)
    {
        // "mouse1" gives button 1. Key names are parsed ignoring case, so "escape" works too.
        if (key.StartsWith("mouse")) Input.SetMouseButton(int.Parse(key.Substring(5)), down);
        else Input.SetKey((KeyCode)Enum.Parse(typeof(KeyCode), key, true), down);
    }

    private static void SetFlag(HostScene scene, string flag, bool on)
    {
        var sc = scene.controller;
        if (flag == "loading") sc.isLoading = on;
        else if (flag == "worldui") sc.worldUIActivated = on;
        else if (flag == "typing") LookInputModule.singleton.inputFieldActive = on;
        else if (flag == "overui") LookInputModule.singleton.mouseRaycastHit = on;
        else throw new ArgumentException("flags: loading, worldui, typing, overui");
    }

    private static void Show(HostScene scene)
    {
        var sc = scene.controller;
        Console.WriteLine("status: " + scene.Status.Replace("\n", " "));
        // head is only set when the atom is a Person.
        if (scene.head != null)
        {
            Console.WriteLine("head control: " + Pose(scene.head.control) + " position " + scene.head.currentPositionState +
                ", rotation " + scene.head.currentRotationState + ", physics " + scene.head.physicsEnabled +
                ", detached " + scene.head.GetBoolJSONParam("detachControl").val);
            Console.WriteLine("neck: position " + scene.neck.currentPositionState + ", rotation " + scene.neck.currentRotationState);
            Console.WriteLine("eye target: " + scene.eyeTarget.control.position + " position " + scene.eyeTarget.currentPositionState +
                "; eyes " + scene.eyes.GetStringChooserJSONParam("lookMode").val + " at " +
                (scene.eyes.lookAt == null ? "nothing" : scene.eyes.lookAt.name));
            // The skin and its base mesh share slot indexes, and a slot counts as hidden if either
            // array turns it off.
            var hiddenSlots = Enumerable.Range(0, scene.skin.materialNames.Length)
                .Where(i => !scene.skin.materialsEnabled[i] || !scene.skin.dazMesh.materialsEnabled[i])
                .Select(i => scene.skin.materialNames[i]);
            Console.WriteLine("hidden skin slots: " + string.Join(", ", hiddenSlots));
            // Hidden means a part is not drawing, while switched off means the item's game object
            // is inactive, so one item can appear in either list.
            Console.WriteLine("hidden items: " + string.Join(", ", scene.HiddenItems()) + "; switched off: " +
                string.Join(", ", scene.Items.Where(i => !i.active).Select(i => i.uid)));
        }
        Console.WriteLine("camera rig: " + Pose(sc.navigationRig) + "; camera " + Pose(scene.camera.transform) +
            "; HeightOffset " + sc.heightAdjustTransform.localPosition);
        Console.WriteLine("navigation disabled " + MeshVR.GlobalSceneOptions.singleton.disableNavigation +
            ", head collider " + scene.headCollider.activeSelf + "; HUD follower " + scene.follower.transform.position +
            ", locked follower " + scene.lockedFollower.transform.position);
        // The actions exist only in openvr mode.
        if (sc.freeMoveAction != null)
            Console.WriteLine("right hand reads: freeMove " + sc.freeMoveAction.GetAxis(SteamVR_Input_Sources.RightHand) +
                ", freeModeMove " + sc.freeModeMoveAction.GetAxis(SteamVR_Input_Sources.RightHand) +
                (sc.freeMoveAction == scene.freeMoveAction ? " (original actions)" : " (wrapped; original reads " +
                scene.freeMoveAction.GetAxis(SteamVR_Input_Sources.RightHand) + ")"));
        Console.WriteLine("navigation axes: forward " + sc.navigationForwardAxis + ", side " + sc.navigationSideAxis +
            ", turn " + sc.navigationTurnAxis + ", up " + sc.navigationUpAxis);
        var browser = sc.fileBrowserUI;
        // The callback is set while a dialog is open, and Choose clears it.
        if (browser.callback != null)
            Console.WriteLine("file browser open: " + browser.title + " in " + browser.defaultPath + " (*." + browser.fileFormat +
                "), shortcuts: " + string.Join(", ", (browser.shortCuts ?? new System.Collections.Generic.List<ShortCut>()).Select(s => s.path)));
    }

    private static string Pose(Transform t)
    {
        return t.position + " rotation " + t.rotation.eulerAngles;
    }
}
