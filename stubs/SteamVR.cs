// Stand-in for the SteamVR input API (Valve.VR): the action, source map and source members that the
// right-stick adapter, the probe and the host stand-in call. There is no device: the host stand-in
// sets a source's stick, and reading never polls.
using System.Collections.Generic;
using UnityEngine;

namespace Valve.VR
{
    public enum SteamVR_Input_Sources { Any, LeftHand, RightHand }

    public enum SteamVR_ActionDirections { In, Out }

    public class SteamVR_ActionSet { }

    public class SteamVR_Behaviour_Pose : MonoBehaviour
    {
        public SteamVR_Input_Sources inputSource;
    }

    public class SteamVR_Action_Vector2
    {
        private string _path;
        private SteamVR_Action_Vector2_Source_Map _map;

        // The host's own action, over a plain source map.
        public static SteamVR_Action_Vector2 Create(string path, ulong handle)
        {
            var action = new SteamVR_Action_Vector2();
            action.InitializeCopy(path, new SteamVR_Action_Vector2_Source_Map
            {
                action = action, fullPath = path, handle = handle, actionSet = new SteamVR_ActionSet()
            });
            return action;
        }

        protected void InitializeCopy(string path, SteamVR_Action_Vector2_Source_Map map)
        {
            _path = path;
            _map = map;
        }

        public string GetPath() { return _path; }
        public string fullPath { get { return _map.fullPath; } }
        public ulong handle { get { return _map.handle; } }
        public SteamVR_ActionSet actionSet { get { return _map.actionSet; } }
        public SteamVR_ActionDirections direction { get { return _map.direction; } }
        public SteamVR_Action_Vector2_Source this[SteamVR_Input_Sources inputSource] { get { return _map[inputSource]; } }
        public Vector2 GetAxis(SteamVR_Input_Sources inputSource) { return _map[inputSource].axis; }
        public Vector2 GetLastAxis(SteamVR_Input_Sources inputSource) { return _map[inputSource].lastAxis; }
        public virtual bool IsUpdating(SteamVR_Input_Sources inputSource) { return _map[inputSource].isUpdating; }
    }

    public class SteamVR_Action_Vector2_Source_Map
    {
        private readonly Dictionary<SteamVR_Input_Sources, SteamVR_Action_Vector2_Source> _sources =
            new Dictionary<SteamVR_Input_Sources, SteamVR_Action_Vector2_Source>();
        public SteamVR_Action_Vector2 action;
        public string fullPath;
        public ulong handle;
        public SteamVR_ActionSet actionSet;
        public SteamVR_ActionDirections direction;

        public SteamVR_Action_Vector2_Source this[SteamVR_Input_Sources inputSource]
        {
            get { return GetSourceElementForIndexer(inputSource); }
        }

        // One source object per hand, made on first use.
        protected virtual SteamVR_Action_Vector2_Source GetSourceElementForIndexer(SteamVR_Input_Sources inputSource)
        {
            SteamVR_Action_Vector2_Source source;
            if (!_sources.TryGetValue(inputSource, out source))
            {
                source = new SteamVR_Action_Vector2_Source();
                source.Preinitialize(action, inputSource);
                _sources[inputSource] = source;
            }
            return source;
        }
    }

    public class SteamVR_Action_Vector2_Source
    {
        private SteamVR_Action_Vector2 _action;
        public SteamVR_Input_Sources inputSource;
        public Vector2 axis, lastAxis, delta, lastDelta;
        public bool lastActive, changed, lastChanged, isUpdating;
        public float updateTime, changedTime;

        public void Preinitialize(SteamVR_Action_Vector2 action, SteamVR_Input_Sources source)
        {
            _action = action;
            inputSource = source;
        }

        public string fullPath { get { return _action.fullPath; } }
        public ulong handle { get { return _action.handle; } }
        public virtual bool active { get { return isUpdating; } }
        public virtual bool activeBinding { get { return isUpdating; } }
        public virtual bool lastActiveBinding { get { return lastActive; } }
        public virtual ulong activeOrigin { get { return 0ul; } }
        public virtual ulong lastActiveOrigin { get { return 0ul; } }

        // No device to poll: the values stay as the host stand-in set them.
        public virtual void UpdateValue() { }

        // Stand-in for the device: the stick moves to value, the previous reading becomes the last.
        public void SetAxis(Vector2 value)
        {
            lastAxis = axis;
            lastDelta = delta;
            axis = value;
            delta = new Vector2(value.x - lastAxis.x, value.y - lastAxis.y);
            lastChanged = changed;
            changed = delta.x != 0f || delta.y != 0f;
            lastActive = isUpdating;
            isUpdating = true;
            updateTime = Time.realtimeSinceStartup;
            if (changed) changedTime = updateTime;
        }
    }
}
