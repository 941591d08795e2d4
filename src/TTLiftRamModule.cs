/*
 * Holds an animation at a throttle-driven position instead of letting it play. Each physics tick
 * in flight, while the part is unlocked and on the active vessel, the persisted extension value
 * eases toward the main throttle, and every animation state is frozen at that normalized time. The
 * event and the action both flip the lock and mirror it into the displayed string.
 */
using UnityEngine;
using KSP.IO;



public class TTLiftRamModule : PartModule
{
    [KSPField]
    public string extendAnimation = "animateHeat";
    [KSPField(isPersistant = true)]
    public bool isLocked = false;
    [KSPField(isPersistant = true)]
    public bool isActive = false;
    [KSPField(isPersistant = true)]
    public float extension = 0.0f;
    protected Animation anim
    {
        get
        {
            return part.FindModelAnimators(extendAnimation)[0];
        }
    }
    [KSPField(guiActive = true, guiName = "Locked = ")]
    public string LockedGuiOut = "False";
    [KSPEvent(guiActive = true, guiName = "Toggle Lock", guiActiveUnfocused = false, unfocusedRange = 0f)]
    public void Toggle2()
    {
        isLocked = !isLocked;
        if (isLocked) LockedGuiOut = "True"; else LockedGuiOut = "False";

    }

    [KSPAction("Toggle Lock")]
    public void Toggle(KSPActionParam Param)
    {
        isLocked = !isLocked;
        if (isLocked) LockedGuiOut = "True"; else LockedGuiOut = "False";
    }
	
	public override void OnStart (StartState state) {
		anim.Play(extendAnimation);
    }
    public void FixedUpdate()
    {
        if (HighLogic.LoadedSceneIsEditor == false)
        {
            if (this.vessel.isActiveVessel == true) { isActive = true; } else { isActive = false; }
            // Each tick keeps three quarters of the old value and adds a quarter of the throttle,
            // so from 0 at full throttle it runs 0.25, 0.4375, 0.578 and approaches 1.
            if (!isLocked & isActive) extension = (extension * 3 + FlightInputHandler.state.mainThrottle) / 4;

            foreach (AnimationState State in anim)
            {
                anim.Play(extendAnimation);
                State.speed = 0f;
                State.normalizedTime = extension;
            }

        }
    }


}
