/*
 * Hides parts of a character's head and puts them back later. It also wraps a SteamVR two-axis
 * action so that the right hand's vertical axis reads as zero. HeadViewVisibility.Apply first
 * calls Restore, then records the prior state of each matching skin material flag and of each
 * renderer, skin wrap, mesh and skin under matched hair and clothing items, and switches them off
 * only after every check passes. Restore writes the recorded values back and clears all state, so
 * Apply and Restore work as a pair. NeedsRefresh tells a caller when the character, its skin, the
 * material arrays or the watched items have changed, so Apply should run again.
 * HeadViewSteamVRAction copies an existing action and routes source lookups through
 * HeadViewSteamVRSourceMap, which hands back a HeadViewSteamVRRightSource only for the right hand.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Valve.VR;

public class HeadViewVisibility
{
    /// <summary>
    /// _indices and _original are parallel: entry k holds a material slot index and the flag that
    /// slot had before Apply cleared it.
    /// </summary>
    private readonly List<int> _indices = new List<int>();
    private readonly List<bool> _original = new List<bool>();
    /// <summary>
    /// Both lists hold event subscriptions made by PrepareItem, which Restore must remove.
    /// </summary>
    private readonly List<JSONStorableBool> _itemToggles = new List<JSONStorableBool>();
    private readonly List<DAZDynamicItem> _loadingItems = new List<DAZDynamicItem>();
    /// <summary>
    /// Each accessory list is paired with the "Original" list after it. PrepareItem adds to both
    /// together, so position k in one always matches position k in the other, and Restore reads
    /// them by index.
    /// </summary>
    private readonly List<UnityEngine.Renderer> _renderers = new List<UnityEngine.Renderer>();
    private readonly List<bool> _rendererOriginal = new List<bool>();
    private readonly List<DAZSkinWrap> _wraps = new List<DAZSkinWrap>();
    private readonly List<bool> _wrapOriginal = new List<bool>();
    private readonly List<DAZMesh> _accessoryMeshes = new List<DAZMesh>();
    private readonly List<bool> _meshOriginal = new List<bool>();
    private readonly List<DAZSkinV2> _accessorySkins = new List<DAZSkinV2>();
    private readonly List<bool> _skinOriginal = new List<bool>();
    private DAZCharacter _character;
    private DAZSkinV2 _skin;
    private DAZCharacterRun _characterRun;
    private DAZMesh _mesh;
    /// <summary>
    /// Writes go into the array object that the flags property returned. NeedsRefresh compares by
    /// reference, so it asks for a refresh when that property yields a different array.
    /// </summary>
    private bool[] _flags;
    private string[] _names;
    private Material[] _materials;
    /// <summary>
    /// Chooses whether flags, names and materials come from the base mesh or from the skin.
    /// </summary>
    private bool _usesBaseMesh;
    private bool _requested;
    private DAZHairGroup[] _hairItems;
    private DAZClothingItem[] _clothingItems;
    /// <summary>
    /// Set only when head or hair hiding is requested. The toggle and load callbacks set
    /// _itemsDirty, and NeedsRefresh reports it.
    /// </summary>
    private bool _watchAccessories;
    private bool _itemsDirty;

    /// <summary>
    /// Same as the full overload, with hideHair set to true.
    /// </summary>
    public bool Apply(DAZCharacterSelector selector, bool hideHead, bool hideTongue, out string error)
    {
        return Apply(selector, hideHead, hideTongue, true, out error);
    }

    /// <summary>
    /// Returns false with a message in error when the skin is not loaded, when the flag and name
    /// arrays do not line up, when required parts are not recognised, or when an accessory cannot
    /// be hidden. On every false return, no flag or accessory state has been changed.
    /// </summary>
    public bool Apply(DAZCharacterSelector selector, bool hideHead, bool hideTongue, bool hideHair, out string error)
    {
        // Undoes any earlier call first; otherwise the already hidden state would be recorded as
        // the original state.
        Restore();
        error = null;
        // The character and skin are stored even when nothing is requested, so NeedsRefresh can
        // still detect a character swap.
        _requested = hideHead || hideTongue || hideHair;
        _character = selector == null ? null : selector.selectedCharacter;
        _skin = _character == null ? null : _character.skin;
        if (!_requested)
            return true;
        if (_skin == null || _skin.dazMesh == null)
        {
            error = "The character's geometry has not loaded yet: the head cannot be hidden.";
            return false;
        }
        _mesh = _skin.dazMesh;
        // This must run before UsesBaseMesh, which reads _characterRun.
        _characterRun = ResolveCharacterRun(selector, _skin);
        _usesBaseMesh = UsesBaseMesh(_skin);
        _flags = _usesBaseMesh ? _mesh.materialsEnabled : _skin.materialsEnabled;
        _names = _usesBaseMesh ? _mesh.materialNames : _skin.materialNames;
        _materials = _usesBaseMesh ? _mesh.materials : _skin.GPUmaterials;
        // Slot i's flag must be described by name i, so the two arrays must have equal length.
        if (_flags == null || _names == null || _flags.Length != _names.Length)
        {
            error = "The character's skin part list is not ready: transparency was not applied.";
            return false;
        }
        bool sawFace = false;
        bool sawEyes = false;
        bool sawTongue = false;
        for (int i = 0; i < _flags.Length; i++)
        {
            // The slot name is tried first. The material's own name is used only when the slot
            // name gives kind 0 (unknown).
            int kind = PartKind(_names[i]);
            if (kind == 0 && _materials != null && i < _materials.Length && _materials[i] != null)
                kind = PartKind(_materials[i].name);
            if (kind == 1) sawFace = true;
            if (kind == 2) sawEyes = true;
            if (kind == 4) sawTongue = true;
            // hideHead hides kinds 1 to 3, and the tongue (kind 4) needs hideTongue. For example,
            // with hideHead true and hideTongue false, "Lips" (3) is recorded but "Tongue" (4) is
            // not.
            if ((hideHead && kind > 0 && kind != 4) || (hideTongue && kind == 4))
            {
                _indices.Add(i);
                _original.Add(_flags[i]);
            }
        }
        // Without both a face and an eye slot, the naming scheme counts as unrecognised, and
        // nothing is hidden rather than hiding only part of the head.
        if (hideHead && (!sawFace || !sawEyes))
        {
            _indices.Clear();
            _original.Clear();
            error = "The head and eye materials for this skin were not recognized: transparency was not applied.";
            return false;
        }
        if (hideTongue && !sawTongue)
        {
            _indices.Clear();
            _original.Clear();
            error = "The tongue material for this skin was not recognized: transparency was not applied.";
            return false;
        }
        // PrepareAccessories may already have subscribed handlers and recorded items before it
        // fails; Restore undoes those.
        if (!PrepareAccessories(selector, hideHead, hideHair, out error))
        {
            Restore();
            return false;
        }
        // All changes happen only here, after every check has passed.
        for (int i = 0; i < _indices.Count; i++)
            _flags[_indices[i]] = false;
        for (int i = 0; i < _renderers.Count; i++)
            _renderers[i].enabled = false;
        for (int i = 0; i < _wraps.Count; i++)
            _wraps[i].renderSuspend = true;
        for (int i = 0; i < _accessoryMeshes.Count; i++)
            _accessoryMeshes[i].renderSuspend = true;
        for (int i = 0; i < _accessorySkins.Count; i++)
            _accessorySkins[i].renderSuspend = true;
        return true;
    }

    /// <summary>
    /// Checks run from cheapest to most specific: character or skin identity, watched item arrays
    /// and events, then mesh mode and material array references.
    /// </summary>
    public bool NeedsRefresh(DAZCharacterSelector selector)
    {
        DAZCharacter character = selector == null ? null : selector.selectedCharacter;
        DAZSkinV2 skin = character == null ? null : character.skin;
        if (character != _character || skin != _skin)
            return true;
        // The item arrays are compared by reference, so any replaced array triggers a refresh, as
        // does any toggle change or item load since Apply.
        if (_watchAccessories && (_itemsDirty ||
            selector.hairItems != _hairItems || selector.clothingItems != _clothingItems))
            return true;
        // Material state is captured only when hiding was requested, so without a request there is
        // nothing more to compare.
        if (!_requested || skin == null)
            return false;
        if (skin.dazMesh != _mesh || UsesBaseMesh(skin) != _usesBaseMesh)
            return true;
        if (_mesh == null)
            return false;
        if (_usesBaseMesh)
            return _mesh.materialsEnabled != _flags || _mesh.materialNames != _names;
        return skin.materialsEnabled != _flags || skin.materialNames != _names;
    }

    public void Restore()
    {
        // Handlers are detached first, so these objects stop marking this instance dirty once its
        // records are gone.
        for (int i = 0; i < _itemToggles.Count; i++)
            _itemToggles[i].setCallbackFunction -= OnItemChanged;
        for (int i = 0; i < _loadingItems.Count; i++)
            if (_loadingItems[i] != null)
                _loadingItems[i].onLoadedHandlers -= OnItemLoaded;
        // Unity objects destroyed since they were recorded compare equal to null. They are
        // skipped, and their saved values are dropped with the lists.
        for (int i = 0; i < _renderers.Count; i++)
            if (_renderers[i] != null)
                _renderers[i].enabled = _rendererOriginal[i];
        for (int i = 0; i < _wraps.Count; i++)
            if (_wraps[i] != null)
                _wraps[i].renderSuspend = _wrapOriginal[i];
        for (int i = 0; i < _accessoryMeshes.Count; i++)
            if (_accessoryMeshes[i] != null)
                _accessoryMeshes[i].renderSuspend = _meshOriginal[i];
        for (int i = 0; i < _accessorySkins.Count; i++)
            if (_accessorySkins[i] != null)
                _accessorySkins[i].renderSuspend = _skinOriginal[i];
        _itemToggles.Clear();
        _loadingItems.Clear();
        _renderers.Clear();
        _rendererOriginal.Clear();
        _wraps.Clear();
        _wrapOriginal.Clear();
        _accessoryMeshes.Clear();
        _meshOriginal.Clear();
        _accessorySkins.Clear();
        _skinOriginal.Clear();
        _hairItems = null;
        _clothingItems = null;
        _watchAccessories = false;
        _itemsDirty = false;
        // Saved flags are written back into the same array object Apply changed. Any index past
        // its current length is skipped.
        if (_flags != null)
            for (int i = 0; i < _indices.Count; i++)
            {
                int index = _indices[i];
                if (index < _flags.Length)
                    _flags[index] = _original[i];
            }
        _indices.Clear();
        _original.Clear();
        _flags = null;
        _names = null;
        _materials = null;
        _mesh = null;
        _skin = null;
        _characterRun = null;
        _character = null;
        _requested = false;
    }

    /// <summary>
    /// Stops at the first item that fails and leaves earlier items recorded. Apply then calls
    /// Restore to clear them.
    /// </summary>
    private bool PrepareAccessories(DAZCharacterSelector selector,
        bool hideHead, bool hideHair, out string error)
    {
        error = null;
        _watchAccessories = hideHead || hideHair;
        if (!_watchAccessories)
            return true;
        _hairItems = selector.hairItems;
        _clothingItems = selector.clothingItems;
        if (_hairItems != null)
            for (int i = 0; i < _hairItems.Length; i++)
            {
                DAZHairGroup item = _hairItems[i];
                // Entries named "NoHair" are skipped.
                if (item == null || item.name == "NoHair")
                    continue;
                // Eye items such as lashes and brows go with head hiding. Other hair goes only
                // with hair hiding, and only when IsHeadHair accepts it.
                bool eyes = IsEyeItem(item);
                if (((eyes && hideHead) || (!eyes && hideHair && IsHeadHair(item))) && !PrepareItem(selector, item, "hair:", out error))
                    return false;
            }
        if (_clothingItems != null)
            for (int i = 0; i < _clothingItems.Length; i++)
            {
                DAZClothingItem item = _clothingItems[i];
                if (item == null)
                    continue;
                // Scalp-hair clothing never reaches the head-clothing test. For example, with
                // hideHead true and hideHair false, a clothing item named "Long Wig" stays
                // visible.
                if (IsScalpHairClothing(item))
                {
                    if (hideHair && !PrepareItem(selector, item, "clothing:", out error))
                        return false;
                    continue;
                }
                if (hideHead && IsHeadClothing(item) && !PrepareItem(selector, item, "clothing:", out error))
                    return false;
            }
        return true;
    }

    private bool PrepareItem(DAZCharacterSelector selector, DAZDynamicItem item, string prefix, out string error)
    {
        error = null;
        // The toggle is looked up by prefix plus uid, for example "clothing:" followed by the
        // item's uid. It is subscribed even for inactive items, so switching one on marks the
        // state dirty.
        JSONStorableBool toggle = selector.GetBoolJSONParam(prefix + item.uid);
        if (toggle != null)
        {
            toggle.setCallbackFunction += OnItemChanged;
            _itemToggles.Add(toggle);
        }
        // An inactive item has nothing to hide.
        if (!item.active)
            return true;
        // A loading item is watched so NeedsRefresh fires when it finishes. Its components are
        // still gathered now, and having none is not an error yet.
        if (!item.ready)
        {
            item.onLoadedHandlers += OnItemLoaded;
            _loadingItems.Add(item);
        }
        // Passing true includes components on inactive child objects.
        UnityEngine.Renderer[] renderers = item.GetComponentsInChildren<UnityEngine.Renderer>(true);
        DAZSkinWrap[] wraps = item.GetComponentsInChildren<DAZSkinWrap>(true);
        DAZMesh[] meshes = item.GetComponentsInChildren<DAZMesh>(true);
        DAZSkinV2[] skins = item.GetComponentsInChildren<DAZSkinV2>(true);
        // Each component is kept once, with the state it had before anything was hidden, even when
        // two items share it.
        for (int i = 0; i < renderers.Length; i++)
            if (!_renderers.Contains(renderers[i]))
            {
                _renderers.Add(renderers[i]);
                _rendererOriginal.Add(renderers[i].enabled);
            }
        for (int i = 0; i < wraps.Length; i++)
            if (!_wraps.Contains(wraps[i]))
            {
                _wraps.Add(wraps[i]);
                _wrapOriginal.Add(wraps[i].renderSuspend);
            }
        for (int i = 0; i < meshes.Length; i++)
            if (!_accessoryMeshes.Contains(meshes[i]))
            {
                _accessoryMeshes.Add(meshes[i]);
                _meshOriginal.Add(meshes[i].renderSuspend);
            }
        for (int i = 0; i < skins.Length; i++)
            if (!_accessorySkins.Contains(skins[i]))
            {
                _accessorySkins.Add(skins[i]);
                _skinOriginal.Add(skins[i].renderSuspend);
            }
        // A loaded item with no component of any of the four kinds cannot be hidden, so Apply
        // fails.
        if (item.ready && renderers.Length + wraps.Length + meshes.Length + skins.Length == 0)
        {
            error = "No supported method found to hide the head element: " + item.displayName;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Only marks the state dirty; the caller picks this up through NeedsRefresh.
    /// </summary>
    private void OnItemChanged(bool value)
    {
        _itemsDirty = true;
    }

    private void OnItemLoaded()
    {
        _itemsDirty = true;
    }

    /// <summary>
    /// An exact, case-insensitive match on a whole tag. An item with no tag array has no tags.
    /// </summary>
    private static bool HasTag(DAZDynamicItem item, string tag)
    {
        string[] tags = item.tagsArray;
        if (tags == null)
            return false;
        for (int i = 0; i < tags.Length; i++)
            if (string.Equals(tags[i], tag, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    private static bool HasBodyTag(DAZDynamicItem item)
    {
        return HasTag(item, "arms") || HasTag(item, "full body") ||
            HasTag(item, "genital") || HasTag(item, "legs") || HasTag(item, "torso");
    }

    /// <summary>
    /// Hair counts as head hair when it is tagged head or face, or has no body tag. For example,
    /// tags {"torso"} give false, {"head","torso"} give true, and no tags give true.
    /// </summary>
    private static bool IsHeadHair(DAZDynamicItem item)
    {
        return HasTag(item, "head") || HasTag(item, "face") || !HasBodyTag(item);
    }

    /// <summary>
    /// Uses the display name, or the uid when that is empty, keeps the part after the last colon,
    /// and lowercases it. For example, "Pack:Brow Arch" becomes "brow arch".
    /// </summary>
    private static string ItemName(DAZDynamicItem item)
    {
        string name = string.IsNullOrEmpty(item.displayName) ? item.uid : item.displayName;
        if (string.IsNullOrEmpty(name))
            return string.Empty;
        int separator = name.LastIndexOf(':');
        return (separator < 0 ? name : name.Substring(separator + 1)).ToLowerInvariant();
    }

    private static bool IsEyeItem(DAZDynamicItem item)
    {
        string name = ItemName(item);
        // The space-bounded "brow" tests keep "brown bob" from counting as an eye item while "brow
        // arch" still does.
        return name.Contains("eyelash") ||
            name.Contains("lashes") ||
            name.Contains("eyelid") ||
            name.Contains("eyebrow") ||
            name.Contains("brows") ||
            name.StartsWith("brow ") ||
            name.Contains(" brow ") ||
            name.EndsWith(" brow") ||
            HasTag(item, "eyelashes") ||
            HasTag(item, "eyebrows");
    }

    private static bool IsScalpHairClothing(DAZDynamicItem item)
    {
        // An item with a body tag or an eye-item match is never scalp hair, even when it is named
        // "hair".
        if (HasBodyTag(item) || IsEyeItem(item))
            return false;
        string name = ItemName(item);
        return HasTag(item, "hair") || name.Contains("hair") || name.Contains("wig");
    }

    private static bool IsHeadClothing(DAZDynamicItem item)
    {
        // Head, face or glasses tags, or rigid drawing on the head bone, win even over body tags.
        // After that, body tags exclude the item, and then name words decide. For example, an
        // untagged "eyeliner" matches "eye".
        if (HasTag(item, "head") || HasTag(item, "face") || HasTag(item, "glasses") ||
            item.drawRigidOnBoneType == DAZDynamicItem.BoneType.Head)
            return true;
        if (HasBodyTag(item))
            return false;
        if (IsEyeItem(item))
            return true;
        string name = ItemName(item);
        return name.Contains("eye") ||
               name.Contains("lash") ||
               name.Contains("brow") ||
               name.Contains("nose") ||
               name.Contains("nostril") ||
               name.Contains("face") ||
               name.Contains("lips") ||
               name.Contains("hair");
    }

    /// <summary>
    /// Static drawing always uses the base mesh. An enabled, active run bound to this skin means
    /// the skin's arrays are used. Otherwise the base mesh is used when skinning is off or uses
    /// dual quaternions.
    /// </summary>
    private bool UsesBaseMesh(DAZSkinV2 skin)
    {
        if (DAZSkinV2.staticDraw)
            return true;
        if (_characterRun != null && _characterRun.skin == skin &&
            _characterRun.enabled && _characterRun.gameObject.activeInHierarchy)
            return false;
        return !skin.skin || skin.skinMethod == DAZSkinV2.SkinMethod.DualQuaternion;
    }

    /// <summary>
    /// Searches the skin's own object, then its parents, then everything under the selector
    /// including inactive objects. It accepts only a run whose skin is this skin.
    /// </summary>
    private static DAZCharacterRun ResolveCharacterRun(DAZCharacterSelector selector, DAZSkinV2 skin)
    {
        DAZCharacterRun run = skin.GetComponent<DAZCharacterRun>();
        if (run != null && run.skin == skin)
            return run;
        run = skin.GetComponentInParent<DAZCharacterRun>();
        if (run != null && run.skin == skin)
            return run;
        DAZCharacterRun[] runs = selector.GetComponentsInChildren<DAZCharacterRun>(true);
        for (int i = 0; i < runs.Length; i++)
            if (runs[i] != null && runs[i].skin == skin)
                return runs[i];
        return null;
    }

    /// <summary>
    /// The name is matched by prefix, and the first matching group wins. For example, "Lips_2"
    /// gives 3 and "Tongue" gives 4.
    /// </summary>
    private static int PartKind(string name)
    {
        if (Matches(name, "Face") || Matches(name, "Head"))
            return 1;
        if (Matches(name, "Lacrimals") || Matches(name, "Pupils") ||
            Matches(name, "Irises") || Matches(name, "EyeReflection") ||
            Matches(name, "Cornea") || Matches(name, "Eyelashes") ||
            Matches(name, "Sclera") || Matches(name, "Tear"))
            return 2;
        if (Matches(name, "Lips") || Matches(name, "Gums") || Matches(name, "Teeth") ||
            Matches(name, "InnerMouth") || Matches(name, "Nostrils") || Matches(name, "Ears"))
            return 3;
        if (Matches(name, "Tongue"))
            return 4;
        return 0;
    }

    /// <summary>
    /// A case-insensitive prefix test that returns false for null or empty names.
    /// </summary>
    private static bool Matches(string name, string part)
    {
        return !string.IsNullOrEmpty(name) && name.StartsWith(part, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Builds a copy of an existing action whose sources come from HeadViewSteamVRSourceMap. The
/// original is kept so IsUpdating and Original can refer to it.
/// </summary>
public class HeadViewSteamVRAction : SteamVR_Action_Vector2
{
    private readonly SteamVR_Action_Vector2 _original;

    public SteamVR_Action_Vector2 Original { get { return _original; } }

    public HeadViewSteamVRAction(SteamVR_Action_Vector2 original)
    {
        _original = original;
        InitializeCopy(original.GetPath(), new HeadViewSteamVRSourceMap(original));
    }

    public override bool IsUpdating(SteamVR_Input_Sources inputSource)
    {
        return _original.IsUpdating(inputSource);
    }
}

public class HeadViewSteamVRSourceMap : SteamVR_Action_Vector2_Source_Map
{
    private readonly SteamVR_Action_Vector2 _original;
    private readonly HeadViewSteamVRRightSource _right;

    /// <summary>
    /// Takes over the original action's identity fields, so the map reports the same path, handle,
    /// action set and direction.
    /// </summary>
    public HeadViewSteamVRSourceMap(SteamVR_Action_Vector2 original)
    {
        _original = original;
        _right = new HeadViewSteamVRRightSource(original);
        action = original;
        fullPath = original.fullPath;
        handle = original.handle;
        actionSet = original.actionSet;
        direction = original.direction;
    }

    /// <summary>
    /// Sources for other inputs are returned as the original has them. The right hand gets one
    /// shared object refreshed on each lookup, so a value read earlier is overwritten by the next
    /// right-hand lookup.
    /// </summary>
    protected override SteamVR_Action_Vector2_Source GetSourceElementForIndexer(SteamVR_Input_Sources inputSource)
    {
        SteamVR_Action_Vector2_Source source = _original[inputSource];
        if (inputSource != SteamVR_Input_Sources.RightHand)
            return source;
        _right.CopyFrom(source);
        return _right;
    }
}

public class HeadViewSteamVRRightSource : SteamVR_Action_Vector2_Source
{
    private SteamVR_Action_Vector2_Source _original;

    public HeadViewSteamVRRightSource(SteamVR_Action_Vector2 originalAction)
    {
        Preinitialize(originalAction, SteamVR_Input_Sources.RightHand);
    }

    /// <summary>
    /// Copies the state of the given source with each Vector2's y component set to 0. For example,
    /// an axis of (0.4, -0.9) becomes (0.4, 0).
    /// </summary>
    public void CopyFrom(SteamVR_Action_Vector2_Source original)
    {
        _original = original;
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
    /// These getters read _original, which is set only by CopyFrom, so CopyFrom must run before any
    /// of them is used.
    /// </summary>
    public override bool active { get { return _original.active; } }
    public override bool activeBinding { get { return _original.activeBinding; } }
    public override bool lastActiveBinding { get { return _original.lastActiveBinding; } }
    public override ulong activeOrigin { get { return _original.activeOrigin; } }
    public override ulong lastActiveOrigin { get { return _original.lastActiveOrigin; } }

    /// <summary>
    /// Reads the wrapped source's current values again rather than querying input itself.
    /// </summary>
    public override void UpdateValue()
    {
        CopyFrom(_original);
    }
}
