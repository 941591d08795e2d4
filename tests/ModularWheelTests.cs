/*
 * Drives TTModularWheel through its start, its per-step update and its actions on one wheel part,
 * and checks what it sets on the collider, the model transforms, the clip and the smoke emitter.
 * Settings reach the module in two ways: as name and value pairs through Craft.AddModule, and from
 * the config.xml under PluginData. Tests overwrite that file and Dispose restores it. The
 * constructor resets flight input, warp rate and gravity, because these are static and would
 * otherwise carry over from the previous test.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class ModularWheelTests : IDisposable
{
    static readonly string config = Path.Combine(AppContext.BaseDirectory, "PluginData", "TTPartModules", "config.xml");
    /// <summary>
    /// Read once per test instance, so that Dispose can write back the file that a Configure or
    /// File.Delete in the test replaced.
    /// </summary>
    readonly string shipped = File.ReadAllText(config);
    readonly Vessel vessel = new GameObject("rover").AddComponent<Vessel>();
    Part part;
    WheelCollider collider;
    /// <summary>
    /// Set before Start to build the model with rotatingLever1.
    /// </summary>
    bool withLever;

    public ModularWheelTests()
    {
        HighLogic.LoadedSceneIsEditor = false;
        FlightInputHandler.state = new FlightCtrlState();
        TimeWarp.CurrentRate = 1;
        FlightGlobals.geeForce = new Vector3(0, -9.81f, 0);
        vessel.isActiveVessel = true;
    }

    public void Dispose() => File.WriteAllText(config, shipped);

    static void Configure(string values) => File.WriteAllText(config, $"<config>{values}</config>");

    TTModularWheel Start(StartState state, params string[] settings)
    {
        part = Craft.NewPart("wheel", null, vessel);
        collider = Craft.WheelModel(part, withLever);
        // Set on the model before the module starts, so a spring override such as 100, or its
        // absence, shows in the result.
        collider.suspensionSpring.spring = 50;
        var wheel = Craft.AddModule<TTModularWheel>(part, settings);
        wheel.OnStart(state);
        return wheel;
    }

    float Steering => part.FindModelTransform("steeringAxis").localEulerAngles.y;
    AnimationState Clip => part.GetComponent<Animation>().Cast<AnimationState>().Single();
    ParticleEmitter Smoke => part.FindModelComponent<ParticleEmitter>();
    static KSPActionParam Param(KSPActionType type) => new KSPActionParam(KSPActionGroup.None, type);

    static void Near(Vector3 expected, Vector3 actual)
    {
        Assert.Equal(expected.x, actual.x, 3);
        Assert.Equal(expected.y, actual.y, 3);
        Assert.Equal(expected.z, actual.z, 3);
    }

    [Fact]
    public void StartRemovesTheBoundsColliderDroopsAndAppliesOverrides()
    {
        Start(StartState.Editor);
        // An editor start leaves the Bounds object without its collider.
        Assert.Null(part.FindModelTransform("Bounds").gameObject.collider);

        Start(StartState.Landed, "spring", "100", "isDeployed", "False");
        // With isDeployed False the suspension droops to y = -0.375 and the clip rests at
        // normalizedTime 1. Spring 100 replaces the model's 50, and the mass defaults to 1.
        Near(new Vector3(0, -0.375f, 0), part.FindModelTransform("suspensionParent").position);
        Assert.Equal(100, collider.suspensionSpring.spring);
        Assert.Equal(1, collider.mass);
        Assert.Equal(1, Clip.normalizedTime);

        // wheelmass sets the collider mass, while the spring keeps the model's 50.
        Start(StartState.Landed, "wheelmass", "5");
        Assert.Equal(50, collider.suspensionSpring.spring);
        Assert.Equal(5, collider.mass);
    }

    [Fact]
    public void SettingsComeFromConfigXml()
    {
        var wheel = Start(StartState.Landed, "geecompensation", "0.9");
        // The part's geecompensation of 0.9 loses to the shipped config's 0.5, and with that
        // config the motor torque is 0.
        Assert.Equal(0.5f, wheel.geecompensation);
        Assert.Equal(0, wheel.maxMotorTorque);

        // cheatwheels 1 raises maxMotorTorque to 15, the config's geecompensation of 1 wins, and
        // timeWarpCompensation still comes from the part settings.
        Configure("<bool name=\"cheatwheels\">1</bool><double name=\"geecompensation\">1</double>");
        wheel = Start(StartState.Landed, "timeWarpCompensation", "3");
        Assert.Equal(15, wheel.maxMotorTorque);
        Assert.Equal(1, wheel.geecompensation);
        Assert.Equal(3, wheel.timeWarpCompensation);

        // Without any config file the start still succeeds, and the torque stays 0.
        File.Delete(config);
        Assert.Equal(0, Start(StartState.Landed).maxMotorTorque);
    }

    [Fact]
    public void MotorTorqueFollowsWheelThrottleSpeedAndDirection()
    {
        Configure("<bool name=\"cheatwheels\">1</bool>");
        FlightInputHandler.state.wheelThrottle = 1;
        vessel.srf_velocity = new Vector3(4, 0, 0);
        var wheel = Start(StartState.Landed);
        wheel.FixedUpdate();
        // Full wheel throttle at 4 m/s gives 10. motordirection -1 negates it, and so does rolling
        // the part 180 degrees about z. A part on another vessel gets no torque.
        Assert.Equal(10, collider.motorTorque, 3);

        Start(StartState.Landed, "motordirection", "-1").FixedUpdate();
        Assert.Equal(-10, collider.motorTorque, 3);

        wheel = Start(StartState.Landed);
        part.transform.localEulerAngles = new Vector3(0, 0, 180);
        wheel.FixedUpdate();
        Assert.Equal(-10, collider.motorTorque, 3);

        part.vessel = new GameObject("debris").AddComponent<Vessel>();
        wheel.FixedUpdate();
        Assert.Equal(0, collider.motorTorque);
    }

    [Fact]
    public void SteeringFallsOffWithSpeedMirrorsAndEases()
    {
        FlightInputHandler.state.wheelSteer = 1;
        var wheel = Start(StartState.Landed);
        wheel.FixedUpdate();
        // Full steer at rest eases halfway each step toward 315 degrees (-45): 0, then 337.5, then
        // 326.25. CoM above the part mirrors the first step to +22.5, and at 4 m/s the first step
        // only reaches 348.75.
        Assert.Equal(337.5f, Steering, 3);
        wheel.FixedUpdate();
        Assert.Equal(326.25f, Steering, 3);

        vessel.CoM = new Vector3(0, 1, 0);
        Start(StartState.Landed).FixedUpdate();
        Assert.Equal(22.5f, Steering, 3);

        vessel.CoM = Vector3.zero;
        vessel.srf_velocity = new Vector3(4, 0, 0);
        Start(StartState.Landed).FixedUpdate();
        Assert.Equal(348.75f, Steering, 3);
    }

    [Fact]
    public void ChangeThrottlemodeSwitchesTheMotorInput()
    {
        FlightInputHandler.state.wheelThrottle = 0.25f;
        FlightInputHandler.state.mainThrottle = 1;
        var wheel = Start(StartState.Landed);
        // Togglethrottle moves the motor to main throttle (1). Togglethrottle2 moves it back to
        // wheel throttle (0.25). An inactive vessel gets 0.
        wheel.Togglethrottle();
        wheel.FixedUpdate();
        Assert.Equal(1, wheel.motor);
        Assert.Equal("Throttle Mode", wheel.throttlemodeout);
        wheel.Togglethrottle2(Param(KSPActionType.Activate));
        wheel.FixedUpdate();
        Assert.Equal(0.25f, wheel.motor);
        Assert.Equal("Rover Mode", wheel.throttlemodeout);
        vessel.isActiveVessel = false;
        wheel.FixedUpdate();
        Assert.Equal(0, wheel.motor);
    }

    [Fact]
    public void BrakesRampInReleaseAndGiveWayToRollingResistance()
    {
        vessel.srf_velocity = new Vector3(1, 0, 0);
        var wheel = Start(StartState.Landed);
        wheel.Brake(Param(KSPActionType.Activate));
        wheel.FixedUpdate();
        // Braking ramps in from 0.5 to 0.9. After release, 1 m/s still leaves 0.5, and 0.05 m/s
        // leaves none.
        Assert.Equal(0.5f, collider.brakeTorque, 3);
        wheel.FixedUpdate();
        Assert.Equal(0.9f, collider.brakeTorque, 3);
        wheel.Brake(Param(KSPActionType.Deactivate));
        wheel.FixedUpdate();
        Assert.Equal(0.5f, collider.brakeTorque, 3);
        vessel.srf_velocity = new Vector3(0.05f, 0, 0);
        wheel.FixedUpdate();
        Assert.Equal(0, collider.brakeTorque);
    }

    [Fact]
    public void GearRetractsAndExtendsADeployableWheel()
    {
        FlightInputHandler.state.wheelThrottle = 1;
        FlightInputHandler.state.wheelSteer = 1;
        var wheel = Start(StartState.Landed, "isDeployable", "True");
        wheel.FixedUpdate();
        // On a deployable wheel GearGui plays the clip forward, and the next step cuts the motor
        // and halves the steering (348.75). The Gear action then plays it back from normalizedTime
        // 1 and restores the motor.
        wheel.GearGui();
        Assert.True(Clip.enabled);
        Assert.Equal(1, Clip.speed);
        wheel.FixedUpdate();
        Assert.Equal(0, wheel.motor);
        Assert.Equal(348.75f, Steering, 3);

        wheel.Gear(Param(KSPActionType.Activate));
        Assert.Equal(-1, Clip.speed);
        Assert.Equal(1, Clip.normalizedTime);
        wheel.FixedUpdate();
        Assert.Equal(1, wheel.motor);

        wheel.GearGui();
        // A clip stopped midway at 0.4 keeps its time through another GearGui rather than jumping
        // to an end.
        Clip.normalizedTime = 0.4f;
        wheel.GearGui();
        Assert.Equal(0.4f, Clip.normalizedTime);

        // A wheel that is not deployable ignores GearGui: the clip stays off and the motor keeps
        // running.
        wheel = Start(StartState.Landed);
        wheel.GearGui();
        wheel.FixedUpdate();
        Assert.False(Clip.enabled);
        Assert.Equal(1, wheel.motor);
    }

    [Fact]
    public void GroundContactPlacesTheSuspensionAndShowsSmoke()
    {
        var wheel = Start(StartState.Landed);
        // Contact 0.6 below the wheel lifts the suspension to -0.025 and emits smoke at -0.525.
        // Without contact the suspension droops back to -0.375 and the smoke stops.
        collider.contact = new WheelHit { point = new Vector3(0, -0.6f, 0), sidewaysSlip = 6 };
        wheel.FixedUpdate();
        Near(new Vector3(0, -0.025f, 0), part.FindModelTransform("suspensionParent").position);
        Assert.True(Smoke.emit);
        Near(new Vector3(0, -0.525f, 0), Smoke.transform.position);

        collider.contact = null;
        wheel.FixedUpdate();
        Near(new Vector3(0, -0.375f, 0), part.FindModelTransform("suspensionParent").position);
        Assert.False(Smoke.emit);
    }

    [Fact]
    public void FrictionFollowsSlipWarpAndGravity()
    {
        var wheel = Start(StartState.Landed);
        void Expect(float forward, float sideways, float slip = 0)
        {
            collider.contact = new WheelHit { forwardSlip = slip, sidewaysSlip = slip };
            wheel.FixedUpdate();
            Assert.Equal(forward, collider.forwardFriction.stiffness, 3);
            Assert.Equal(sideways, collider.sidewaysFriction.stiffness, 3);
        }
        // In every case forward stiffness is about 4/3 of sideways. Slip 1 halves both, warp rate
        // 2 raises them, and half gravity raises them too.
        Expect(0.133f, 0.1f);
        Expect(0.067f, 0.05f, 1);
        TimeWarp.CurrentRate = 2;
        Expect(0.377f, 0.283f);
        TimeWarp.CurrentRate = 1;
        FlightGlobals.geeForce = new Vector3(0, -4.905f, 0);
        Expect(0.189f, 0.141f);
    }

    [Fact]
    public void WheelTurnsWithRpmAndTheLeverPointsAtIt()
    {
        withLever = true;
        var wheel = Start(StartState.Landed, "rotationFactor", "6");
        collider.rpm = 100;
        wheel.FixedUpdate();
        var model = part.FindModelTransform("Wheel");
        // The expected 12 degrees equals rpm × rotationFactor × Time.deltaTime = 100 × 6 × 0.02.
        Assert.Equal(12, model.localEulerAngles.z, 3);
        var lever = part.FindModelTransform("rotatingLever1");
        Near(new Vector3(1, 0, 0), lever.forward);
        // The lever keeps its forward along x and turns its up toward the wheel model.
        Near(Vector3.Normalize(model.position - lever.position), lever.up);
    }

    [Fact]
    public void DebugToggleSwitchesTheDiagnostics()
    {
        var wheel = Start(StartState.Landed);
        var output = new StringWriter();
        var console = Console.Out;
        // Output is captured from Console because the stub's print writes there. The first Toggle2
        // turns the diagnostics on and the second turns them off.
        Console.SetOut(output);
        wheel.Toggle2();
        wheel.FixedUpdate();
        Assert.Contains("driveAt.y", output.ToString());
        wheel.Toggle2();
        output.GetStringBuilder().Clear();
        wheel.FixedUpdate();
        Console.SetOut(console);
        Assert.DoesNotContain("driveAt", output.ToString());
    }
}
