/*
 * Runs a wheel part on a WheelCollider. OnStart finds the named model transforms and the collider,
 * and removes the collider of the Bounds mesh. In flight it also sets up skid smoke, replays a
 * saved retraction, applies the spring and mass overrides and reads plugin settings. Each physics
 * tick in flight, FixedUpdate picks a drive sign from the vessel's forward-plus-up direction, and
 * sets steering and motor from flight input while this is the active vessel. It then ramps brake
 * torque and moves the visual wheel, suspension, smoke and friction from the collider's ground
 * hit.
 */
using System;
using UnityEngine;

public class TTModularWheel : PartModule
{
    // Properties (configured in part.cfg)
    [KSPField]
    public float steerFalloff = .25f;
    /// <summary>
    /// FixedUpdate scales this by throttle, drive sign and motordirection, doubles it and divides
    /// by one plus the square root of surface speed. In flight, OnStart sets it to 0 unless the
    /// cheatwheels setting is true, and FixedUpdate sets it to 0 when the part's vessel changes.
    /// </summary>
    [KSPField]
    public float maxMotorTorque = 15; // in N*m
    [KSPField]
    public float maxBrakeTorque = 15;
    /// <summary>
    /// Multiplied with driveDirection in the motor torque, so a value of -1 reverses this wheel's
    /// drive.
    /// </summary>
    [KSPField]
    public float motordirection = 1; // to allow a lot of wheels to be on one craft. works very neatly
    /// <summary>
    /// Applied as brake torque when the ramped brake torque does not exceed it and surface speed is
    /// above 0.1 m/s.
    /// </summary>
    [KSPField]
    public float rollingResistance = .5f; // for brakes. Just so the rover doesn't slide.
    /// <summary>
    /// Steering is divided by one plus speed times steerFalloff: at 10 m/s with the defaults, 45 /
    /// (1 + 2.5) gives about 12.9 degrees.
    /// </summary>
    [KSPField]
    public float maxSteer = 45; // in degrees. The max angle the wheel turns.
    [KSPField]
    public Vector3 wheelRotationAxis = new Vector3(0, 0, 1);
    /// <summary>
    /// Multiplied with the collider rpm and the frame time to get each tick's visual rotation about
    /// wheelRotationAxis; at the default 0 the model does not turn.
    /// </summary>
    [KSPField]
    public float rotationFactor = 0;
    /// <summary>
    /// Offset along the collider's up axis, added when the suspension transform is placed both at
    /// rest and on the ground.
    /// </summary>
    [KSPField]
    public float contactDisplace = 0.075f;
    /// <summary>
    /// Per-tick steps of the brake ramp: with the defaults, full brakes take about 34 ticks of 0.03
    /// and release takes about 9 ticks of 0.12.
    /// </summary>
    [KSPField]
    public float brakepercentadd = .03f;
    [KSPField]
    public float brakepercentsub = .12f;
    /// <summary>
    /// Together with slidepower this sets the sideways stiffness denominator, 10 plus slidefactor
    /// times the sideways slip raised to slidepower.
    /// </summary>
    [KSPField]
    public float slidefactor = 10f;
    [KSPField]
    public float slidepower = .9f;
    [KSPField]// no longer used.
    public float velslidefactor = .05f;
    /// <summary>
    /// Smoke is emitted while the sum of absolute forward and sideways slip exceeds this value.
    /// </summary>
    [KSPField]
    public float smokestart = 5f;
    /// <summary>
    /// AnimGear does nothing unless this is true.
    /// </summary>
    [KSPField]
    public bool isDeployable = false;
    [KSPField]
    public bool isEnginePowered = true;
    [KSPField]
    public string retractAnimation = "Retract";
    /// <summary>
    /// Both friction stiffnesses are multiplied by the time warp rate raised to this power, a
    /// factor of 1 at normal rate. The plugin settings overwrite it when they load.
    /// </summary>
    [KSPField]
    //new config options
    public float timeWarpCompensation = 1.5f;
    /// <summary>
    /// Stiffness is multiplied by 9.81 over local gravity, raised to this power; at one sixth of
    /// 9.81 with 0.5 the factor is the square root of 6, about 2.45.
    /// </summary>
    [KSPField]
    public float geecompensation = .5f;
    /// <summary>
    /// Zero keeps the collider's own value; the same holds for wheelmass.
    /// </summary>
    [KSPField]
    public float spring = 0; // To override wheel collider spring. Value may be kinda wonky.
    [KSPField]
    public float wheelmass = 0; // To override wheel collider mass. May also cause oddness.
    /// <summary>
    /// This attribute persists isDeployed, which defaults to deployed; OnStart replays the
    /// retraction when false was saved.
    /// </summary>
    [KSPField(isPersistant = true)]

    // State (persisted in the persistent.sfs)
    private bool isDeployed = true;
    /// <summary>
    /// Recomputed each tick from whether the vessel is the active one; steering and motor input
    /// apply only while it is true.
    /// </summary>
    private bool isActive = false;

    [KSPField(isPersistant = true)]
    private bool throttlemode = false; // If false, operates like the existing rover. If true, operates like KSP's wheel throttle.
    /// <summary>
    /// Chooses which local axis of the part is tested, y when true and x when false, for both the
    /// drive sign and the steering flip.
    /// </summary>
    [KSPField]
    public bool yforwardtrueorxfalse = true;
    /// <summary>
    /// Set by the Brakes action group and read by the brake ramp in FixedUpdate.
    /// </summary>
    [KSPField(isPersistant = true)]
    private bool brakesOn = false;


    // Local variables
    private Transform steeringTransform;
    private Transform suspensionTransform;
    private Transform wheelModel;
    private Transform Bounder;
    private Transform rotatingLever; // for flipping wheels.
    private WheelCollider wheelc;
    /// <summary>
    /// Read in loadwheelsetup for the cheatwheels, geecompensation and timeWarpCompensation keys.
    /// </summary>
    private KSP.IO.PluginConfiguration cfg = KSP.IO.PluginConfiguration.CreateForType<TTModularWheel>();

    public float motor = 0;
    private float speed = 1f;
    /// <summary>
    /// Brake ramp value, kept between 0 and 1 and multiplied with maxBrakeTorque.
    /// </summary>
    private float BrakeTorquePercent = 0;
    private Vector3 driveAt;
    /// <summary>
    /// Plus or minus 1, set each tick from the sign of driveAt on the chosen axis.
    /// </summary>
    private float driveDirection = 1;
    private GameObject skidSmoke;
    private float steer;
    private float csteer;
    private float fixedangle;
    private float vel;
    private bool Debugtoggle;
    private bool editorstate = false;
    private bool loaded = false;
    private bool cheatwheels = false;
    /// <summary>
    /// Vessel remembered at start in flight; when the part's vessel differs, FixedUpdate zeroes
    /// motor torque and remembers the new vessel.
    /// </summary>
    private Vessel MasterVessel;

    [KSPField(guiActive = true, guiName = "Mode = ")]
    public string throttlemodeout = "Rover Mode";


#region Overrides
    // properties

    protected Animation anim
    {
        // Takes the first animation matching retractAnimation.
        get { return base.part.FindModelAnimators(retractAnimation)[0]; }
    }

    [KSPEvent(guiActive = true, guiName = "DEBUGTOGGLE", guiActiveUnfocused = false, unfocusedRange = 0f)]
    public void Toggle2()
    {
        Debugtoggle = !Debugtoggle;
    }
    [KSPEvent(guiActive = true, guiName = "Change Throttlemode", guiActiveUnfocused = false, unfocusedRange = 0f)]
    public void Togglethrottle()
    {
        throttlemode = !throttlemode;

    }

    [KSPAction("Change Throttlemode")]
    public void Togglethrottle2(KSPActionParam Param)
    {
        throttlemode = !throttlemode;
    }

    [KSPEvent(guiActive = true, guiName = "Gear up/down", guiActiveUnfocused = false, unfocusedRange = 0f)]
    public void GearGui()
    {
        AnimGear();
    }

    [KSPAction("Gear", KSPActionGroup.Gear)]
    public void Gear(KSPActionParam param)
    {
        AnimGear();
    }

    [KSPAction("Brakes", KSPActionGroup.Brakes)]
    public void Brake(KSPActionParam param)
    {
        // Activate turns the brakes on; any other action type turns them off.
        if (param.type == KSPActionType.Activate)
        {

            brakesOn = true;
        }
        else
        {

            brakesOn = false;
        }
    }




    public void AnimGear()
    {
        if (isDeployable)
        {
            // extend or retract legs
            if (isDeployed == true)
            {
                this.isDeployed = false;

                // Retracting plays the clip forward at the speed field, from wherever each state
                // stands.
                foreach (AnimationState State in anim)
                {
                    State.speed = speed;                }
                anim.Play(retractAnimation, PlayMode.StopAll);
            }
            else
            {
                this.isDeployed = true;
                // Extending plays the same clip backwards, so a state left at time 0 is moved to 1
                // below to give the reverse playback frames to run.
                foreach (AnimationState State in anim)
                {
                    State.speed = -speed;
                }
                anim.Play(retractAnimation, PlayMode.StopAll);
                foreach (AnimationState State in anim)
                {
                    if (State.normalizedTime == 0)
                    {
                        State.normalizedTime = 1;
                    }
                }

                // Kind of derp. Animation time mode starts at 0 which means it is probably retracted. Let's set it to cache the end which will be extended.
            }
        }


    }


    // Load settings from the plugin configuration.

    public void loadwheelsetup()
    {
        print("-------------Loading settings...-------------");
        // Any failure while loading or reading is swallowed, and the fields keep their previous
        // values.
        try
        {
            cfg.load();
            print("-------------Settings Opened-------------");
            cheatwheels = cfg.GetValue<bool>("cheatwheels");
            geecompensation = (float)cfg.GetValue<double>("geecompensation");
            timeWarpCompensation = (float)cfg.GetValue<double>("timeWarpCompensation");
            print("Multiwheels Cheatmode = " + cheatwheels);
            print("Gee Compensation Power = " + geecompensation);
            print("Time Warp Compensation Power = " + timeWarpCompensation);
        }
        catch { };


    }
    public override void OnStart(StartState state)
    {

        this.steeringTransform = part.FindModelTransform("steeringAxis");
        this.wheelModel = part.FindModelTransform("Wheel");
        this.suspensionTransform = part.FindModelTransform("suspensionParent");
        this.Bounder = part.FindModelTransform("Bounds");
        this.rotatingLever = part.FindModelTransform("rotatingLever1");


        // The Bounds collider is removed next; wheel contact comes from this collider.
        this.wheelc = part.FindModelComponent<WheelCollider>();

        // Initialize required components.
        Destroy(Bounder.gameObject.collider); //Removing collider on "fake wheel"

        // In the editor only the collider is enabled and the suspension placed; smoke, overrides
        // and settings are skipped.
        if (state != StartState.Editor)
        {

            // Smoke FX object
            skidSmoke = (GameObject)GameObject.Instantiate(Resources.Load("Effects/fx_smokeTrail_light"));
            // Smoke is parented to the suspension so it moves with the wheel, and starts with
            // emission off.
            skidSmoke.transform.parent = suspensionTransform;
            skidSmoke.transform.position = wheelc.transform.position;
            skidSmoke.particleEmitter.emit = false;
            skidSmoke.particleEmitter.localVelocity = Vector3.zero;
            skidSmoke.particleEmitter.useWorldSpace = true;

            // Set the retracted state on revert flight
            if (!isDeployed)
            {
                anim.Play(retractAnimation, PlayMode.StopAll);
                print("Persistant shows gear retracted, retracting animation");
                foreach (AnimationState State in anim)
                {
                    // Normalized time 1 holds the end of the clip, the retracted pose.
                    State.normalizedTime = 1;
                }
            }
            // JointSpring is a struct, so the changed copy must be assigned back to take effect.
            JointSpring set = wheelc.suspensionSpring;
            if (spring != 0)
            {
                set.spring = spring;
                wheelc.suspensionSpring = set;
            }
            if (wheelmass != 0)
            {
                wheelc.mass = wheelmass;
            }

            loadwheelsetup();

            // With cheatwheels false, motor torque is 0 in flight, leaving the wheel to steer,
            // brake and roll.
            if (!cheatwheels)
            {
                maxMotorTorque = 0;
            }
            MasterVessel = this.vessel;
            editorstate = false;
        }
        else
        {
            editorstate = true;
        }
        wheelc.enabled = true;
        // Rest pose: the suspension sits below the collider by its suspension distance plus
        // contactDisplace.
        suspensionTransform.position = wheelc.transform.position - (wheelc.transform.up * (wheelc.suspensionDistance+contactDisplace));


    }

    /// <summary>
    /// Maps Euler angles in 0 to 360 onto -180 to 180, so 350 becomes -10 while 20 stays 20.
    /// </summary>
    private float fix180(float angle)
    {

        if (angle > 180)
        {
            fixedangle = angle - 360;

        }
        else
        {
            fixedangle = angle;

        }

        return fixedangle;
    }

    public void FixedUpdate()
    {


        if (HighLogic.LoadedSceneIsEditor == false) 
        {
            if (this.vessel.isActiveVessel == false)
            {
                isActive = false;
            }
            else
            {
                isActive = true;
            }

            if (this.vessel != MasterVessel)
            {
                print("Not Master Vessel!");
                maxMotorTorque = 0;
               
                MasterVessel = this.vessel;
            }


            // Wheels steering probably suck. Let's try another drive direction calculator 


                if (this.yforwardtrueorxfalse)
                {
                     // The vessel's forward plus up direction in part space; its sign on the
                     // chosen axis gives driveDirection. Both branches compute the same vector.
                     driveAt = this.part.transform.InverseTransformDirection(this.vessel.transform.forward + this.vessel.transform.up); // "drive towards direction"
                    if (driveAt.y>0)
                    {
                        driveDirection = 1f;
                    }
                    else
                    {
                        driveDirection = -1f;
                    }
                    if (Debugtoggle) print("driveAt.y = " + driveAt.y);
                }
                else
                {
                    driveAt = this.part.transform.InverseTransformDirection(this.vessel.transform.forward + this.vessel.transform.up); // "drive towards direction"
                    if (driveAt.x>0)
                    {
                        driveDirection = 1f;
                    }
                    else
                    {
                        driveDirection = -1f;
                    }
                    if (Debugtoggle) print("driveAt.x = " + driveAt.x);
                }
 

            if (isActive)
            {
                if (isDeployed)
                {// Get the current speed of the rover, in meters/sec.
                    vel = (float)vessel.srf_velocity.magnitude;
                     // Input is negated and scaled by maxSteer with speed falloff; full left input
                     // at rest gives 45 degrees.
                     steer = -FlightInputHandler.state.wheelSteer * maxSteer / (1 + vel * steerFalloff); // Current wheel steer value.

                    if (throttlemode == false)
                    {
                         motor = FlightInputHandler.state.wheelThrottle;// wheel throttle instead of main throttle, to allow for it to be pretty much mostly independent of tweakscale or anything else.
                        this.throttlemodeout = "Rover Mode";
                    }
                    else
                    {
                        motor = FlightInputHandler.state.mainThrottle; // Can be affected by tweakscale. Use this for options.
                        this.throttlemodeout = "Throttle Mode";
                    }

                    Vector3 PP = this.part.transform.InverseTransformPoint (this.vessel.transform.position);
                    // The centre of mass projected one tick ahead by surface velocity, in part
                    // space; when it lies on the positive drive side, the steering is flipped, so
                    // parts on opposite sides of that point steer opposite ways.
                    Vector3 COMP = this.part.transform.InverseTransformPoint((Vector3)(this.vessel.CoM + this.vessel.srf_velocity*Time.deltaTime));



                    if (Debugtoggle) print("PP = " + PP + " COMP = " + COMP);
                    if (yforwardtrueorxfalse)
                    {
                        if ((COMP.y * driveDirection) > 0)
                        {
                            steer = -steer;

                        }
                    }
                 

                    
                    if (yforwardtrueorxfalse==false)
                    {
                        if ((COMP.x * driveDirection) > 0)
                        {
                            steer = -steer;

                        }
                    }



                }
                else
                {
                    // A retracted wheel gets no motor and is steered back toward 0 by the
                    // averaging below.
                    this.motor = 0;
                    steer = 0;
                }
                csteer = steeringTransform.localEulerAngles.y;
                    csteer = fix180(csteer);
                // Each tick closes half the gap to the target: from a current -10 toward 20 gives
                // 5, then 12.5.
                steer = (steer + csteer) / 2; // average out steering angles somewhat for a more aestetic transition of the steering. Quick hack, and much better looking.
                steeringTransform.localEulerAngles = new Vector3(0, steer, 0);
            }
            else
            {
                this.motor = 0;
            }


            // The old method. This should be the more realistic "no magic torque" method, and it uses less code ;)

            this.wheelc.motorTorque = ((motor * maxMotorTorque * driveDirection * motordirection) * 2) / (1 + (float)System.Math.Pow(this.vessel.srf_velocity.magnitude, .5)); // Torque falls off with the square root of the surface speed.

            // The brake ramp adds brakepercentadd while the brakes are on and subtracts
            // brakepercentsub while they are off, clamped to 0 to 1.
            if (brakesOn)
            {
                if (BrakeTorquePercent < 1)
                {
                    BrakeTorquePercent = BrakeTorquePercent + brakepercentadd;

                }
                if (BrakeTorquePercent > 1) BrakeTorquePercent = 1;
                if (Debugtoggle) print("Applying Percent Brakes : " + BrakeTorquePercent);
            }
            else
            {
                if (BrakeTorquePercent > 0)
                {
                    BrakeTorquePercent = BrakeTorquePercent - brakepercentsub;

                }
                if (BrakeTorquePercent < 0) BrakeTorquePercent = 0;

            }
            // Brake torque is reset each tick and then set to the ramped torque when it exceeds
            // rollingResistance, otherwise to rollingResistance above 0.1 m/s.
            wheelc.brakeTorque = 0;
            if ((maxBrakeTorque * BrakeTorquePercent) > rollingResistance)
            {
                wheelc.brakeTorque = (maxBrakeTorque * BrakeTorquePercent);

            }
            else
            {
                if (this.vessel.srf_velocity.magnitude > 0.1)
                {
                    wheelc.brakeTorque = rollingResistance;
                }
            }

            // And from here, calculations are for model. Wheel bounce and wheel rotation, etc..

            this.wheelModel.RotateAroundLocal(wheelRotationAxis, this.wheelc.rpm * rotationFactor * Time.deltaTime);
            WheelHit groundHit;
            // On contact, the hit point is advanced one tick by velocity, reduced to its height on
            // the collider's axis plus contactDisplace, and the suspension is set one radius above
            // it.
            if (wheelc.GetGroundHit(out groundHit))
            {
                groundHit.point = (Vector3)(groundHit.point + (vessel.srf_velocity * Time.deltaTime));
                groundHit.point = wheelc.transform.InverseTransformPoint(groundHit.point);
                groundHit.point = wheelc.transform.TransformPoint(0, groundHit.point.y + contactDisplace, 0);
                suspensionTransform.position = groundHit.point + (wheelc.transform.up * wheelc.radius);



                // The slip sum is compared with smokestart, and the smoke is moved to the contact
                // point while emitting.
                if (Math.Abs(groundHit.forwardSlip) + Math.Abs(groundHit.sidewaysSlip) > smokestart)
                {//Smoke

                    skidSmoke.transform.position = groundHit.point;
                    skidSmoke.particleEmitter.emit = true;
                }
                else
                {
                    skidSmoke.particleEmitter.emit = false;
                }




                // Friction Calcs for wheels - Sept 9, 2013

                WheelFrictionCurve sideway = wheelc.sidewaysFriction;
                WheelFrictionCurve forway = wheelc.forwardFriction;
                Vector3 Geeforcevar = FlightGlobals.getGeeForceAtPosition(transform.position);


                
                // The forward-slip term is multiplied by 0, so only sideways slip counts; at warp
                // 1 and 9.81 gravity, zero slip gives 1/10, and slip 1 with slidefactor 10 gives
                // 1/20.
                sideway.stiffness = (float)System.Math.Pow(TimeWarp.CurrentRate,timeWarpCompensation) / ((10 + slidefactor * (float)System.Math.Pow(Math.Abs(groundHit.sidewaysSlip) + 0 * Math.Abs(groundHit.forwardSlip), slidepower))) * (float)System.Math.Pow((9.81f / Geeforcevar.magnitude), geecompensation);
                // Forward stiffness is 1 over 7.5 times one plus the absolute forward slip, about
                // 0.133 at zero slip before the warp and gravity factors.
                forway.stiffness = (float)System.Math.Pow(TimeWarp.CurrentRate, timeWarpCompensation)  / ((7.5f * (1 + Math.Abs(groundHit.forwardSlip)))) * (float)Math.Pow((9.81f / Geeforcevar.magnitude),geecompensation);

                if (Debugtoggle)
                {
                    print("partvel " + vessel.srf_velocity.magnitude);
                    print("skidding at " + Math.Abs(groundHit.forwardSlip) + " by " + Math.Abs(groundHit.sidewaysSlip));
                    print(sideway.stiffness);
                    print(forway.stiffness);
                    print("timewarp : " + TimeWarp.CurrentRate);
                }

                // End Friction Calcs

                wheelc.sidewaysFriction = sideway;
                wheelc.forwardFriction = forway;


            }
            else
            {
                // Without contact, the suspension returns to its rest pose and the smoke stops.
                suspensionTransform.position = wheelc.transform.position - (wheelc.transform.up * (wheelc.suspensionDistance + contactDisplace));
                skidSmoke.particleEmitter.emit = false;
            }


            // Skipped when no transform named rotatingLever1 was found.
            if (rotatingLever)
            {
                // Turns the lever so that its forward axis follows the part's x axis and its up
                // axis points toward the wheel model.
                rotatingLever.LookAt(rotatingLever.position + this.part.transform.TransformDirection(1, 0, 0), Vector3.Normalize(wheelModel.position - rotatingLever.position)); // Point the lever at the wheel.
            }

        }
    }
#endregion

}
