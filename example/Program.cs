// Does the game's part for the three modules: builds a small rover, runs the editor, then a flight.
using System;
using System.Linq;
using UnityEngine;

// Shared by Build, Report and Steps. Each Build call replaces all four, so each scene only sees
// the craft built for it.
Vessel vessel = null;
TTLiftRamModule ram = null;
TTModularWheel[] wheels = null;
PartModule[] modules = null;

// The game builds the craft anew for each scene, from what the editor left.
void Build(float rearX)
{
    vessel = new GameObject("rover").AddComponent<Vessel>();
    vessel.isActiveVessel = true;
    var body = Craft.NewPart("body", null, vessel);
    // The front wheel sits at (1, 1, 0) and the rear at (rearX, -1, 0). The editor builds the rear
    // at x = 1 and later moves it to x = -1; the flight then builds it at x = -1, the side the
    // editor left it on.
    wheels = new[] { Craft.NewPart("front wheel", body, vessel, 1, 1, 0), Craft.NewPart("rear wheel", body, vessel, rearX, -1, 0) }.Select(part =>
    {
        Craft.WheelModel(part, lever: true);
        Craft.Mesh(part.transform, "left");
        Craft.Mesh(part.transform, "right");
        Craft.AddModule<TTFlipGraphicModule>(part);
        // Settings go in as name and value pairs. isDeployable true lets the Gear actions below
        // retract and extend these wheels, and rotationFactor scales how far the wheel model turns
        // for the collider's rpm.
        return Craft.AddModule<TTModularWheel>(part, "isDeployable", "true", "rotationFactor", "6");
    }).ToArray();
    var ramPart = Craft.NewPart("lift ram", body, vessel, 0, 0, 0.5f);
    ramPart.gameObject.AddComponent<Animation>().AddClip("animateHeat");
    ram = Craft.AddModule<TTLiftRamModule>(ramPart, "extension", "0.2");
    // The ram comes first, then every PartModule found on the wheel parts and beneath them. The
    // OnStart loops and Steps act on this list in this order.
    modules = new PartModule[] { ram }.Concat(wheels.SelectMany(w => w.GetComponentsInChildren<PartModule>())).ToArray();
}

void Report(string stage)
{
    Console.WriteLine($"== {stage}");
    Console.WriteLine($"lift ram: extension {ram.extension:F3}, Locked = {ram.LockedGuiOut}");
    foreach (var wheel in wheels)
    {
        var flip = wheel.GetComponent<TTFlipGraphicModule>();
        // Lists the parent names of the enabled meshes among both sides the flip module holds, so
        // the report shows which side it chose.
        var shown = flip.leftrenders.Concat(flip.rightrenders).Where(t => t.GetComponent<MeshRenderer>().enabled).Select(t => t.parent.name);
        var collider = wheel.part.FindModelComponent<WheelCollider>();
        // The smoke emitter may be missing, so a missing one reports false.
        var smoke = wheel.part.FindModelComponent<ParticleEmitter>();
        Console.WriteLine($"{wheel.part.name}: shows {string.Join(" and ", shown)} meshes, {wheel.throttlemodeout}, steering {wheel.part.FindModelTransform("steeringAxis").localEulerAngles.y:F2}, " +
            $"motor {collider.motorTorque:F2}, brake {collider.brakeTorque:F2}, friction {collider.forwardFriction.stiffness:F3} forward {collider.sidewaysFriction.stiffness:F3} sideways, " +
            $"suspension {wheel.part.FindModelTransform("suspensionParent").position}, smoke {smoke != null && smoke.emit}");
    }
}

void Steps(int count)
{
    // dynamic finds each module's own FixedUpdate at run time, whatever type it is declared as in
    // the list.
    for (int i = 0; i < count; i++) foreach (dynamic module in modules) module.FixedUpdate();
}

// Set before Build and OnStart so that the modules start in the editor scene.
HighLogic.LoadedSceneIsEditor = true;
Build(1);
foreach (var module in modules) module.OnStart(StartState.Editor);
Report("editor: started");
wheels[1].part.transform.position = new Vector3(-1, -1, 0);
// Moving the rear wheel to x = -1 and calling OnEditorAttach makes the flip module choose its side
// again, as EditorAttachSortsAgain checks.
wheels[1].part.OnEditorAttach();
Report("editor: rear wheel attached on the other side");

HighLogic.LoadedSceneIsEditor = false;
Build(-1);
foreach (var module in modules) module.OnStart(StartState.Landed);
FlightInputHandler.state.mainThrottle = 1;
FlightInputHandler.state.wheelThrottle = 1;
FlightInputHandler.state.wheelSteer = 0.5f;
vessel.srf_velocity = new Vector3(0, 2, 0);
Steps(3);
Report("flight: 3 steps at full throttle, half steering, 2 m/s");

var activate = new KSPActionParam(KSPActionGroup.None, KSPActionType.Activate);
// Activate toggles the ram's lock, so the next steps hold its extension rather than move it toward
// the throttle.
ram.Toggle(activate);
// The tests show wheels start in rover mode, driven by wheelThrottle. After the Togglethrottle2
// below they follow mainThrottle, so this 0.5 becomes their motor input.
FlightInputHandler.state.mainThrottle = 0.5f;
foreach (var wheel in wheels)
{
    wheel.Togglethrottle2(activate);
    wheel.Brake(new KSPActionParam(KSPActionGroup.Brakes, KSPActionType.Activate));
}
Steps(3);
Report("flight: lock toggled, throttle mode changed, brakes on, main throttle 0.5, 3 steps");

// Each Gear press flips the deployable wheels: this first one retracts them, and the one below
// extends them again.
foreach (var wheel in wheels) wheel.Gear(new KSPActionParam(KSPActionGroup.Gear, KSPActionType.Activate));
Steps(1);
Report("flight: gear up, 1 step");

foreach (var wheel in wheels)
{
    wheel.Gear(new KSPActionParam(KSPActionGroup.Gear, KSPActionType.Activate));
    var collider = wheel.part.FindModelComponent<WheelCollider>();
    // Puts the ground 0.6 below the collider along its up axis with sideways slip 6. The tests
    // show that such slip makes the wheel emit smoke.
    collider.contact = new WheelHit { point = collider.transform.position - collider.transform.up * 0.6f, sidewaysSlip = 6 };
    collider.rpm = 120;
}
Steps(1);
Report("flight: gear down, ground contact with sideways slip 6, 1 step");
