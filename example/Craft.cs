using UnityEngine;

// The game's part, through the stand-in in stubs/: builds parts and their models, and hands each
// module its settings by Load, as the game does from a part's config.
public static class Craft
{
    public static Transform Child(Transform parent, string name, float x = 0, float y = 0, float z = 0)
    {
        var child = new GameObject(name).transform;
        child.parent = parent;
        child.localPosition = new Vector3(x, y, z);
        return child;
    }

    public static Part NewPart(string name, Part parent, Vessel vessel, float x = 0, float y = 0, float z = 0)
    {
        var part = Child(null, name, x, y, z).gameObject.AddComponent<Part>();
        part.parent = parent;
        part.vessel = vessel;
        return part;
    }

    // settings: name, value, name, value, ... as a part's config holds them.
    public static T AddModule<T>(Part part, params string[] settings) where T : PartModule, new()
    {
        var module = part.gameObject.AddComponent<T>();
        var node = new ConfigNode();
        for (int i = 0; i < settings.Length; i += 2) node.AddValue(settings[i], settings[i + 1]);
        module.Load(node);
        return module;
    }

    // A mesh whose direct parent is named side, "left" or "right".
    public static MeshRenderer Mesh(Transform parent, string side) =>
        Child(Child(parent, side), "mesh").gameObject.AddComponent<MeshRenderer>();

    // steeringAxis holding suspensionParent/Wheel and the WheelCollider, Bounds with a collider,
    // rotatingLever1 where asked, and an Animation holding the Retract clip.
    public static WheelCollider WheelModel(Part part, bool lever = false)
    {
        var steering = Child(part.transform, "steeringAxis");
        Child(Child(steering, "suspensionParent"), "Wheel");
        Child(part.transform, "Bounds").gameObject.AddComponent<Collider>();
        if (lever) Child(part.transform, "rotatingLever1", 0, 0, 0.5f);
        part.gameObject.AddComponent<Animation>().AddClip("Retract");
        var collider = Child(steering, "collider").gameObject.AddComponent<WheelCollider>();
        collider.suspensionDistance = 0.3f;
        collider.radius = 0.5f;
        collider.mass = 1;
        return collider;
    }
}
