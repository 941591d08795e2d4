/*
 * Checks that TTLiftRamModule moves its extension toward the main throttle and poses its clip with
 * it, and that a lock or an inactive vessel holds the extension. Each test builds one ram part
 * with a single clip on a child model, then starts the module in the landed state.
 */
using System.Linq;
using UnityEngine;
using Xunit;

// The host's state is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LiftRamTests
{
    readonly Vessel vessel = new GameObject("craft").AddComponent<Vessel>();
    TTLiftRamModule ram;
    AnimationState clip;
    string clipName = "animateHeat";

    public LiftRamTests()
    {
        HighLogic.LoadedSceneIsEditor = false;
        FlightInputHandler.state.mainThrottle = 1;
        vessel.isActiveVessel = true;
    }

    void Start(params string[] settings)
    {
        var part = Craft.NewPart("ram", null, vessel);
        var animation = Craft.Child(part.transform, "model").gameObject.AddComponent<Animation>();
        animation.AddClip(clipName);
        // Single succeeds because the animation holds only the one clip added above.
        clip = animation.Cast<AnimationState>().Single();
        ram = Craft.AddModule<TTLiftRamModule>(part, settings);
        ram.OnStart(StartState.Landed);
    }

    [Fact]
    public void ExtensionMovesAQuarterTowardTheThrottleAndPosesTheClip()
    {
        Start();
        Assert.True(clip.enabled);
        // With throttle 1 each step adds a quarter of what remains: 0 + 0.25 = 0.25, 0.25 + 0.75/4
        // = 0.4375, 0.4375 + 0.5625/4 = 0.578125.
        foreach (var expected in new[] { 0.25f, 0.4375f, 0.578125f })
        {
            ram.FixedUpdate();
            Assert.Equal(expected, ram.extension, 5);
            Assert.Equal(expected, clip.normalizedTime, 5);
            // Speed stays 0, so the clip is posed through normalizedTime instead of playing.
            Assert.Equal(0, clip.speed);
        }
    }

    [Fact]
    public void ConfiguredClipNameIsPosed()
    {
        clipName = "extendRam";
        Start("extendAnimation", clipName);
        ram.FixedUpdate();
        Assert.Equal(0.25f, clip.normalizedTime, 5);
    }

    [Fact]
    public void LockedOrInactiveHoldsThePersistedExtension()
    {
        // A persisted extension of 0.6 with the lock on poses the clip at 0.6. After Toggle2
        // unlocks it, an inactive vessel still keeps 0.6.
        Start("extension", "0.6", "isLocked", "True");
        ram.FixedUpdate();
        Assert.Equal(0.6f, clip.normalizedTime, 5);
        ram.Toggle2();
        vessel.isActiveVessel = false;
        ram.FixedUpdate();
        Assert.Equal(0.6f, ram.extension, 5);
    }

    [Fact]
    public void EventAndActionToggleTheLock()
    {
        Start();
        ram.Toggle2();
        Assert.True(ram.isLocked);
        // LockedGuiOut shows the lock as the text True or False.
        Assert.Equal("True", ram.LockedGuiOut);
        ram.Toggle(new KSPActionParam(KSPActionGroup.None, KSPActionType.Activate));
        Assert.False(ram.isLocked);
        Assert.Equal("False", ram.LockedGuiOut);
    }
}
