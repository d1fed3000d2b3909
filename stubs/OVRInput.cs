// Stand-in for the Oculus input API: the thumbsticks that the host stand-in sets. No device.
using System.Collections.Generic;
using UnityEngine;

public static class OVRInput
{
    public enum Axis2D { PrimaryThumbstick, SecondaryThumbstick }

    public enum Controller { Touch }

    private static readonly Dictionary<Axis2D, Vector2> sticks = new Dictionary<Axis2D, Vector2>();

    public static Vector2 Get(Axis2D axis, Controller controller)
    {
        Vector2 value;
        return sticks.TryGetValue(axis, out value) ? value : new Vector2(0f, 0f);
    }

    // Stand-in for the device: where the user holds the stick.
    public static void Set(Axis2D axis, Vector2 value) { sticks[axis] = value; }
}
