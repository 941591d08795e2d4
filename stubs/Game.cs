// Stand-in for the game that loads the part modules: parts, vessels, the part module base class
// with its config loading, the KSPField/KSPEvent/KSPAction attributes, the flight inputs and the
// plug-in configuration file. Only what the modules call, plus what the host sets.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using UnityEngine;

public delegate void Callback();

public enum StartState { Editor, Landed }

public class Part : MonoBehaviour
{
    public Part parent;
    public Vessel vessel;
    public Callback OnEditorAttach;

    public Transform FindModelTransform(string childName) => transform.Tree().FirstOrDefault(t => t.name == childName);
    public Animation[] FindModelAnimators(string clipName) => GetComponentsInChildren<Animation>().Where(a => a.states.Exists(s => s.name == clipName)).ToArray();
    public T FindModelComponent<T>() => GetComponentsInChildren<T>().FirstOrDefault();
}

public class Vessel : MonoBehaviour
{
    public bool isActiveVessel;
    public Vector3 srf_velocity, CoM;
}

public class PartModule : MonoBehaviour
{
    public Part part => GetComponent<Part>();
    public Vessel vessel => part.vessel;

    public virtual void OnStart(StartState state) { }

    // Hands the module its [KSPField] values by name, from a part's config or a save.
    public void Load(ConfigNode node)
    {
        foreach (var value in node.values)
        {
            var field = GetType().GetField(value.Key, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (field?.IsDefined(typeof(KSPField)) == true)
                field.SetValue(this, Convert.ChangeType(value.Value, field.FieldType, CultureInfo.InvariantCulture));
        }
    }
}

public class ConfigNode
{
    internal readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    public void AddValue(string name, string value) => values.Add(new KeyValuePair<string, string>(name, value));
}

public class KSPField : Attribute
{
    public bool isPersistant, guiActive;
    public string guiName;
}

public class KSPEvent : Attribute
{
    public bool guiActive, guiActiveUnfocused;
    public string guiName;
    public float unfocusedRange;
}

public class KSPAction : Attribute
{
    public KSPAction(string guiName, KSPActionGroup actionGroup = KSPActionGroup.None) { }
}

public enum KSPActionGroup { None, Gear, Brakes }

public enum KSPActionType { Activate, Deactivate }

public class KSPActionParam
{
    public KSPActionType type;
    public KSPActionParam(KSPActionGroup group, KSPActionType type) { this.type = type; }
}

public static class HighLogic
{
    public static bool LoadedSceneIsEditor;
}

public class FlightCtrlState
{
    public float mainThrottle, wheelThrottle, wheelSteer;
}

public static class FlightInputHandler
{
    public static FlightCtrlState state = new FlightCtrlState();
}

public static class FlightGlobals
{
    // The local gravity, set by the host.
    public static Vector3 geeForce = new Vector3(0, -9.81f, 0);
    public static Vector3 getGeeForceAtPosition(Vector3 position) => geeForce;
}

public static class TimeWarp
{
    public static float CurrentRate = 1;
}

namespace KSP.IO
{
    // Reads PluginData/<assembly name of T>/config.xml beside T's assembly: a <config> root of
    // elements such as <bool name="cheatwheels">1</bool>. A missing file throws in load and a
    // missing key throws in GetValue.
    public class PluginConfiguration
    {
        readonly string path;
        Dictionary<string, string> values;

        PluginConfiguration(string path) { this.path = path; }

        public static PluginConfiguration CreateForType<T>()
        {
            var assembly = typeof(T).Assembly;
            return new PluginConfiguration(Path.Combine(Path.GetDirectoryName(assembly.Location), "PluginData", assembly.GetName().Name, "config.xml"));
        }

        public void load() => values = XElement.Load(path).Elements().ToDictionary(e => (string)e.Attribute("name"), e => e.Value);

        public T GetValue<T>(string key) =>
            (T)(typeof(T) == typeof(bool) ? values[key] == "1" : Convert.ChangeType(values[key], typeof(T), CultureInfo.InvariantCulture));
    }
}
