/*
 * Drives the plugin in-process against the stub game: the static constructor redirects console
 * output into a StringWriter, points the config folder at a fresh temp directory, boots the run
 * and loads the settings plugin and then Main through Chainloader. Helpers spawn a body whose
 * primary skill starts a given state and let Run.Play step it, after which each test reads
 * Run.bullets, Run.recoilKicks or Run.orbEffects, or the captured log. Config changes go through
 * the .cfg file and the reload console command, and tests that change a setting put the default
 * back in finally so later tests see it.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using EntityStates;
using EntityStates.Commando.CommandoWeapon;
using EntityStates.Huntress.HuntressWeapon;
using EntityStates.Toolbot;
using EntityStates.VoidSurvivor.Weapon;
using Lanrania;
using MonoMod.Cil;
using RiskOfOptions;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UncapAttackSpeed;
using Xunit;

// The plugin is loaded once, as the host loads it, and its patches hold for the whole process, so the tests share
// it and run one after another.
public class PluginTests {
    static readonly StringWriter log = new();
    static readonly string startLog, configPath;

    static PluginTests() {
        // Every later log assertion searches this writer, so output must be redirected before the
        // plugin is loaded.
        System.Console.SetOut(log);
        // Set before Chainloader.Load so the plugin's config file is created in this directory,
        // which configPath then names.
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        configPath = Path.Combine(Paths.ConfigPath, "lanrania.uncapattackspeed.cfg");
        Run.Boot();
        Chainloader.Load(typeof(RiskOfOptionsPlugin), typeof(Main));
        // Snapshot of what loading alone printed; the start test checks it for errors without
        // picking up logs from other tests.
        startLog = log.ToString();
    }

    // Edits the .cfg as a user does, then runs the reload command through the game's console.
    static void SetConfig(string key, string value) {
        // Only lines beginning with the key followed by " = " are rewritten; a key with no such
        // line leaves the file unchanged, and the reload then keeps the old value.
        File.WriteAllLines(configPath, File.ReadAllLines(configPath).Select(line => line.StartsWith(key + " = ") ? key + " = " + value : line));
        RoR2.Console.SubmitCmd("UncapAttackSpeed_reloadconfig");
    }

    static GameObject Spawn(Type state, float attackSpeed, bool tracked = true) {
        // FirePistol2 reads its step by casting skillInstanceData to SteppedSkillDef.InstanceData,
        // so only it gets a stepped skill.
        var body = Run.Spawn(state == typeof(FirePistol2) ? new SteppedSkillDef { activationState = state } : new SkillDef { activationState = state }, attackSpeed);
        // The Huntress test passes false here to check that the arrow does not chain without a
        // target.
        if (tracked) body.GetComponent<HuntressTracker>().target = new GameObject("Target").AddComponent<HurtBox>();
        return body;
    }

    static EntityStateMachine Play(Type state, float attackSpeed, float seconds = 1f) {
        var body = Spawn(state, attackSpeed);
        Run.Play(body, seconds);
        // Tests that drive the state further, such as the nailgun cut-off, use this primary state
        // machine.
        return body.GetComponent<SkillLocator>().primary.stateMachine;
    }

    [Fact]
    public void Start_WritesBothSettingsWithDefaultsAndAppliesEveryPatch() {
        var config = File.ReadAllLines(configPath);
        Assert.Contains("Nailgun Final Burst = False", config);
        Assert.Contains("Disable extra effects = None", config);
        Assert.DoesNotContain("Error", startLog);
    }

    [Fact]
    public void SettingsPlugin_GetsTheIconAndBothOptionsWithTheirDefaults() {
        Assert.Equal(256, ModSettingsManager.icon.texture.width);
        var options = ModSettingsManager.options.ToDictionary(o => o.Entry.Definition.Key);
        Assert.IsType<RiskOfOptions.Options.CheckBoxOption>(options["Nailgun Final Burst"]);
        Assert.EndsWith("\n[Default: False]", options["Nailgun Final Burst"].GetConfig().description);
        Assert.IsType<RiskOfOptions.Options.ChoiceOption>(options["Disable extra effects"]);
        Assert.EndsWith("\n[Default: None]", options["Disable extra effects"].GetConfig().description);
    }

    [Fact]
    public void ReloadCommand_TakesTheEditedValues() {
        try {
            SetConfig("Nailgun Final Burst", "True");
            SetConfig("Disable extra effects", "Tracers, Impacts");
            Assert.True(UncapAttackSpeed.Config.nailgunFinalBurst.Value);
            Assert.Equal(EffectsFlags.Tracers | EffectsFlags.Impacts, UncapAttackSpeed.Config.disableExtraEffects.Value);
            Assert.Contains("UncapAttackSpeed config reloaded", log.ToString());
        } finally {
            SetConfig("Nailgun Final Burst", "False");
            SetConfig("Disable extra effects", "None");
        }
    }

    [Fact]
    public void Commando_FiresEveryShotOwedWithinTheTickFromAlternatingMuzzles() {
        // At attack speed 20 the patched baseDuration 0.1666 gives about 0.00833 s per shot, so
        // one second of 60 ticks owes about 120 shots, two per tick; the range allows for rounding
        // at the edges.
        Play(typeof(FirePistol2), 20f);
        Assert.Equal(0.1666f, FirePistol2.baseDuration);
        Assert.InRange(Run.bullets.Count, 118, 121);
        Assert.All(Run.bullets.Zip(Run.bullets.Skip(1)), pair => Assert.NotEqual(pair.First.attack.muzzleName, pair.Second.attack.muzzleName));
    }

    [Fact]
    public void DisableExtraEffects_HidesTracersOfExtraShotsOnlyWhileSet() {
        try {
            SetConfig("Disable extra effects", "Tracers");
            Play(typeof(FirePistol2), 20f);
            // Only the ordinary shot of each tick keeps its tracer, so at two shots a tick at most
            // half have one, while hit effects stay on every shot.
            Assert.InRange(Run.bullets.Count(b => b.tracer), 1, Run.bullets.Count / 2);
            Assert.All(Run.bullets, b => Assert.NotNull(b.hit));
        } finally {
            SetConfig("Disable extra effects", "None");
        }
        Play(typeof(FirePistol2), 20f);
        Assert.All(Run.bullets, b => Assert.NotNull(b.tracer));
    }

    [Fact]
    public void ExtraShots_AddNoRecoil() {
        Play(typeof(FirePistol2), 20f);
        // Recoil comes only from ordinary shots, so with two shots a tick the kicks are at most
        // half the bullets.
        Assert.InRange(Run.recoilKicks, 1, Run.bullets.Count / 2);
    }

    [Fact]
    public void Nailgun_AddsOwedNailsToEachVolleyAndFiresTheFinalBurstOnceWhenCutOff() {
        Play(typeof(FireNailgun), 20f);
        // 0.066 / 20 = 0.0033 s per nail is about 5 nails per 1/60 s tick, so about 303 nails in a
        // second, and 60 distinct attacks show the owed nails ride in one BulletAttack per tick.
        Assert.InRange(Run.bullets.Count, 300, 304);
        Assert.Equal(60, Run.bullets.Select(b => b.attack).Distinct().Count());
        try {
            SetConfig("Nailgun Final Burst", "True");
            var cutOff = Play(typeof(FireNailgun), 20f, 0.1f);
            var nails = Run.bullets.Count;
            // Replacing the state while the key is still held is the cut-off, which must add
            // exactly finalBurstBulletCount nails, 8 here.
            cutOff.SetNextState(new EntityState());
            cutOff.FixedUpdate();
            cutOff.FixedUpdate();
            Assert.Equal(nails + NailgunFinalBurst.finalBurstBulletCount, Run.bullets.Count);

            var letGo = Play(typeof(FireNailgun), 20f, 0.1f);
            // Letting go instead leads to NailgunSpinDown, and the tick after the count must add
            // no nails, so the final burst belongs only to a cut-off.
            letGo.gameObject.GetComponent<InputBankTest>().skill1.down = false;
            letGo.FixedUpdate();
            nails = Run.bullets.Count;
            letGo.FixedUpdate();
            Assert.IsType<NailgunSpinDown>(letGo.state);
            Assert.Equal(nails, Run.bullets.Count);
        } finally {
            SetConfig("Nailgun Final Burst", "False");
        }
    }

    [Fact]
    public void VoidFiendBeam_CarriesTheOvershootAndFiresAgainInTheSameTick() {
        // With tickRate raised to 7.5 the countdown is 1 / 7.5 / 20 ≈ 0.00667 s, about 2.5 beams
        // per tick and 150 a second, which only holds if the overshoot below zero carries into the
        // next beam.
        Play(typeof(FireCorruptHandBeam), 20f);
        Assert.Equal(7.5f, FireCorruptHandBeam.tickRate);
        Assert.InRange(Run.bullets.Count, 149, 151);
        // One ordinary beam a tick; the others are extra and add no recoil.
        Assert.Equal(60, Run.recoilKicks);
    }

    [Fact]
    public void Huntress_ChainsWhileHeldAndTrackingAndFiresOwedArrowsWithoutEffects() {
        // The patched baseDuration 0.5166 at speed 20 gives about 0.0258 s per cast, so one second
        // yields 38 or 39 arrows, with at least one null effect and at least one real one.
        Play(typeof(FireSeekingArrow), 20f);
        Assert.Equal(0.5166f, FireSeekingArrow.baseDuration);
        Assert.InRange(Run.orbEffects.Count, 38, 39);
        Assert.InRange(Run.orbEffects.Count(e => e == null), 1, Run.orbEffects.Count - 1);

        // Runs one tick, sets the key, runs one more and reports whether the queued next state is
        // another FireSeekingArrow; only the tracked and held case may chain.
        bool Chains(bool tracked, bool held) {
            var body = Spawn(typeof(FireSeekingArrow), 20f, tracked);
            Run.Play(body, Time.fixedDeltaTime);
            body.GetComponent<InputBankTest>().skill1.down = held;
            var machine = body.GetComponent<SkillLocator>().primary.stateMachine;
            machine.FixedUpdate();
            return machine.nextState is FireSeekingArrow;
        }
        Assert.True(Chains(true, true));
        Assert.False(Chains(false, true));
        Assert.False(Chains(true, false));
    }

    /// <summary>
    /// Hook target for the failure test: its result, 3 for 1 + 2, shows each failed hook left it
    /// unchanged.
    /// </summary>
    public static int Add(int a, int b) => a + b;

    [Fact]
    public void FailedPatches_AreLoggedAndLeaveTheMethodAsItWas() {
        // A manipulator that throws must be logged with the method name and the exception message
        // rather than propagated.
        HookManager.Hook(typeof(PluginTests), nameof(Add), (ILContext.Manipulator)(il => throw new InvalidOperationException("broken manipulator")));
        Assert.Contains("Failed to hook PluginTests.Add", log.ToString());
        Assert.Contains("broken manipulator", log.ToString());
        Assert.Equal(3, Add(1, 2));

        // A real manipulator applied to a method without the IL it expects must report the pattern
        // it failed to find.
        var manipulator = typeof(UncapAttackSpeed.Commando).GetMethod("IL_FirePistol2_FixedUpdate_ExtraAttacks", BindingFlags.NonPublic | BindingFlags.Static).CreateDelegate<ILContext.Manipulator>();
        HookManager.Hook(typeof(PluginTests), nameof(Add), manipulator);
        Assert.Contains("IL_FirePistol2_FixedUpdate_ExtraAttacks: Failed to find commando state transition", log.ToString());
        Assert.Equal(3, Add(1, 2));

        // A method name that does not exist is logged as not found instead of throwing.
        HookManager.Hook(typeof(PluginTests), "Missing", manipulator);
        Assert.Contains("Failed to find PluginTests.Missing", log.ToString());
    }

    [Fact]
    public void ModifyStateConfig_LogsAMissingFieldOrAnUnsupportedValue() {
        // Uses whichever asset the catalogue holds first; the cast requires that it be an
        // EntityStateConfiguration.
        var asset = (EntityStateConfiguration)UnityEngine.AddressableAssets.Addressables.catalogue.Values.First();
        Utilities.ModifyStateConfig(asset, "missing", 1f);
        Assert.Contains("Failed to find missing for " + asset.name, log.ToString());
        // The field name is taken from the asset, so only the plain object value can cause the
        // logged failure.
        Utilities.ModifyStateConfig(asset, asset.serializedFieldsCollection.serializedFields[0].fieldName, new object());
        Assert.Contains("Invalid value for SerializedField", log.ToString());
    }
}
