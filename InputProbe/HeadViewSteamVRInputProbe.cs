/*
 * Wraps a SteamVR Vector2 action so that reading its right-hand source gives only the X component,
 * with Y zeroed in the axis, last axis, delta and last delta, while every other source is returned
 * as the wrapped action's own source object. HeadViewSteamVRAction builds a
 * HeadViewSteamVRSourceMap, whose indexer reads the original source on each lookup and copies it
 * into one reused HeadViewSteamVRRightSource. That right source copies change and timing fields,
 * and forwards activity and origin reads to the source it last copied. The InputProbe classes
 * build a scripted fake action, and Main checks the wrapper against it, throwing at the first
 * failed check and otherwise printing the pass count.
 */
using Valve.VR;
using UnityEngine;

public class HeadViewSteamVRAction : SteamVR_Action_Vector2 {
    private readonly SteamVR_Action_Vector2 _original;
    public SteamVR_Action_Vector2 Original { get { return _original; } }

    public HeadViewSteamVRAction(SteamVR_Action_Vector2 original) {
        _original = original;
        InitializeCopy(original.GetPath(), new HeadViewSteamVRSourceMap(original));
    }

    /// <summary>
    /// Delegates to the wrapped action, so the wrapper reports updating exactly when the original
    /// does.
    /// </summary>
    public override bool IsUpdating(SteamVR_Input_Sources inputSource) {
        return _original.IsUpdating(inputSource);
    }
}

public class HeadViewSteamVRSourceMap : SteamVR_Action_Vector2_Source_Map {
    private readonly SteamVR_Action_Vector2 _original;
    private readonly HeadViewSteamVRRightSource _right;

    public HeadViewSteamVRSourceMap(SteamVR_Action_Vector2 original) {
        _original = original;
        _right = new HeadViewSteamVRRightSource(original);
        // The map's action refers to the original, not the wrapper, and the identity fields below
        // come from the original too.
        action = original;

        // Copy the original action's identity metadata onto this map.
        fullPath = original.fullPath;
        handle = original.handle;
        actionSet = original.actionSet;
        direction = original.direction;
    }

    protected override SteamVR_Action_Vector2_Source GetSourceElementForIndexer(
        SteamVR_Input_Sources inputSource) {
        // The original source is read on every lookup, so each right-hand access reflects its
        // latest values. The single _right instance is overwritten each time, so a reference held
        // from an earlier lookup changes with the next one.
        var source = _original[inputSource];
        if (inputSource != SteamVR_Input_Sources.RightHand) return source;
        _right.CopyFrom(source);
        return _right;
    }
}

public class HeadViewSteamVRRightSource : SteamVR_Action_Vector2_Source {
    private SteamVR_Action_Vector2_Source _original;

    public HeadViewSteamVRRightSource(SteamVR_Action_Vector2 originalAction) {
        Preinitialize(originalAction, SteamVR_Input_Sources.RightHand);
    }

    public void CopyFrom(SteamVR_Action_Vector2_Source original) {
        _original = original;
        // Only X survives. For example, an original axis of (0.5, -0.8) becomes (0.5, 0), and a
        // delta of (0.125, 0.25) becomes (0.125, 0).
        axis = new Vector2(original.axis.x, 0f);
        lastAxis = new Vector2(original.lastAxis.x, 0f);
        delta = new Vector2(original.delta.x, 0f);
        lastDelta = new Vector2(original.lastDelta.x, 0f);

        lastActive = original.lastActive;
        changed = original.changed;
        lastChanged = original.lastChanged;
        updateTime = original.updateTime;
        changedTime = original.changedTime;
        isUpdating = original.isUpdating;
    }

    /// <summary>
    /// These read the retained source live rather than a copy, so CopyFrom must have run before any
    /// of them is used.
    /// </summary>
    public override bool active { get { return _original.active; } }
    public override bool activeBinding { get { return _original.activeBinding; } }
    public override bool lastActiveBinding {
        get { return _original.lastActiveBinding; }
    }
    public override ulong activeOrigin { get { return _original.activeOrigin; } }
    public override ulong lastActiveOrigin {
        get { return _original.lastActiveOrigin; }
    }

    public override void UpdateValue() {
        // Never reach back into SteamVR's native action stream; refresh only
        // from the retained source.
        CopyFrom(_original);
    }
}

public class InputProbeAction : SteamVR_Action_Vector2 {
    public readonly InputProbeMap Map;
    public InputProbeAction() {
        Map = new InputProbeMap(this);
        InitializeCopy("/actions/default/in/freemove", Map);
    }
    /// <summary>
    /// Always true, so the wrapper's IsUpdating check passes for any source.
    /// </summary>
    public override bool IsUpdating(SteamVR_Input_Sources input) { return true; }
}

public class InputProbeMap : SteamVR_Action_Vector2_Source_Map {
    public readonly InputProbeSource Left, Right;
    public InputProbeMap(SteamVR_Action_Vector2 owner) {
        action = owner;
        fullPath = "/actions/default/in/freemove";
        // A fixed handle that the checks compare against for both the action and the source.
        handle = 123ul;
        Left = new InputProbeSource(owner, SteamVR_Input_Sources.LeftHand);
        Right = new InputProbeSource(owner, SteamVR_Input_Sources.RightHand);
    }
    protected override SteamVR_Action_Vector2_Source GetSourceElementForIndexer(
        SteamVR_Input_Sources input) {
        // Any input other than RightHand, including Any, maps to Left, which the "Any source
        // identity" check relies on.
        return input == SteamVR_Input_Sources.RightHand ? Right : Left;
    }
}

public class InputProbeSource : SteamVR_Action_Vector2_Source {
    public InputProbeSource(SteamVR_Action_Vector2 owner, SteamVR_Input_Sources input) {
        Preinitialize(owner, input);
    }

    public void Set(float x, float y) {
        // The previous axis shifts into lastAxis, so a second Set leaves lastAxis at the first
        // values, for example (0.5, -0.8).
        lastAxis = axis;
        axis = new Vector2(x, y);
        // Deltas are constants independent of x and y, so the delta check only shows whether Y is
        // cleared.
        delta = new Vector2(0.125f, 0.25f);
        lastDelta = new Vector2(0.2f, 0.3f);
        updateTime = 12f;
        changedTime = 11f;
        changed = true;
        lastChanged = true;
        lastActive = true;
        isUpdating = true;
    }

    // These fixture sources never use the native bindings.
    public override bool active { get { return true; } }
    public override bool activeBinding { get { return true; } }
    public override bool lastActiveBinding { get { return true; } }
    public override ulong activeOrigin { get { return 456ul; } }
    public override ulong lastActiveOrigin { get { return 455ul; } }
    /// <summary>
    /// Throws so that any attempt by the wrapper to poll this source ends the run with an error.
    /// </summary>
    public override void UpdateValue() {
        throw new System.Exception("Synthetic source must never poll/update native source");
    }
}

public static class InputProbe {
    private static int checks;
    /// <summary>
    /// On failure the check name becomes the exception message; each pass is counted for the final
    /// summary.
    /// </summary>
    private static void Check(bool value, string name) {
        if (!value) throw new System.Exception(name);
        checks++;
    }

    public static int Main() {
        var raw = new InputProbeAction();
        raw.Map.Left.Set(-0.3f, 0.7f);
        raw.Map.Right.Set(0.5f, -0.8f);
        var headView = new HeadViewSteamVRAction(raw);
        var left = headView[SteamVR_Input_Sources.LeftHand];
        var right = headView[SteamVR_Input_Sources.RightHand];
        Check(object.ReferenceEquals(left, raw.Map.Left), "Left source identity");
        Check(object.ReferenceEquals(headView[SteamVR_Input_Sources.Any], raw.Map.Left),
            "Any source identity");
        Check(headView.GetAxis(SteamVR_Input_Sources.RightHand).x == 0.5f, "Right X");
        Check(headView.GetAxis(SteamVR_Input_Sources.RightHand).y == 0f,
            "Right Y consumed");
        // The raw right source still holds -0.8, because filtering writes into the separate
        // wrapper source.
        Check(raw.GetAxis(SteamVR_Input_Sources.RightHand).y == -0.8f,
            "Original right Y intact");
        Check(left.axis.y == 0.7f, "Left Y intact");
        Check(right.fullPath == raw.fullPath && right.handle == 123ul, "Source metadata");
        Check(headView.fullPath == raw.fullPath && headView.handle == 123ul,
            "Action metadata");
        Check(right.activeOrigin == 456ul && right.lastActiveOrigin == 455ul,
            "Origin metadata");
        Check(right.active && right.activeBinding && right.lastActive &&
            right.lastActiveBinding, "Active metadata");
        Check(right.changed && right.lastChanged &&
            right.updateTime == 12f && right.changedTime == 11f, "Time metadata");
        Check(headView.IsUpdating(SteamVR_Input_Sources.RightHand), "Update metadata");
        Check(right.delta.x == 0.125f && right.delta.y == 0f &&
            right.lastDelta.x == 0.2f && right.lastDelta.y == 0f, "Delta filter");

        // The second Set moves the earlier axis into lastAxis, so the wrapper must now report an X
        // of -0.25 and a last axis of (0.5, 0).
        raw.Map.Right.Set(-0.25f, 0.6f);
        Check(headView.GetAxis(SteamVR_Input_Sources.RightHand).x == -0.25f,
            "Fresh native data");
        Check(headView.GetLastAxis(SteamVR_Input_Sources.RightHand).x == 0.5f &&
            headView.GetLastAxis(SteamVR_Input_Sources.RightHand).y == 0f,
            "Previous axis filter");
        // This is the shared wrapper source, so UpdateValue copies again from raw.Map.Right
        // without calling that source's throwing UpdateValue.
        right.UpdateValue();
        Check(raw.Map.Right.axis.y == 0.6f, "Local refresh leaves original data intact");
        System.Console.WriteLine("PASS: " + checks +
            " adapter assertions; native metadata forwarded; no source polling.");
        return 0;
    }
}
