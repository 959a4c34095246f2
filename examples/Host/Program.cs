// The host's part: loads the plugins as the chainloader does, holds each patched primary for a second on the game
// stand-in and prints what it did, then hands each typed line to the game's console and plays again.
using System.Globalization;
using BepInEx.Bootstrap;
using EntityStates.Commando.CommandoWeapon;
using EntityStates.Huntress.HuntressWeapon;
using EntityStates.Toolbot;
using EntityStates.VoidSurvivor.Weapon;
using RiskOfOptions;
using RoR2;
using RoR2.Skills;
using UnityEngine;

float attackSpeed = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 1f;
Run.Boot();
Chainloader.Load(typeof(RiskOfOptionsPlugin), typeof(UncapAttackSpeed.Main));
System.Console.WriteLine("Plugins: " + string.Join(", ", Chainloader.PluginInfos.Keys));
foreach (var option in ModSettingsManager.options) {
    System.Console.WriteLine($"Option {option.Entry.Definition.Key} ({option.GetType().Name}): {option.GetConfig().description.Replace("\n", " ")}");
}
PlayAll();
for (string line; (line = System.Console.ReadLine()) != null;) {
    RoR2.Console.SubmitCmd(line);
    PlayAll();
}

void PlayAll() {
    System.Console.WriteLine($"One second held at attack speed {attackSpeed}:");
    // Ordinary attacks add recoil; extra ones don't.
    Play("Commando", new SteppedSkillDef { activationState = typeof(FirePistol2) }, "shots", () => Run.recoilKicks);
    Play("Nailgun", new SkillDef { activationState = typeof(FireNailgun) }, "nails", () => Run.bullets.Select(b => b.attack).Distinct().Count());
    Play("Void Fiend", new SkillDef { activationState = typeof(FireCorruptHandBeam) }, "beams", () => Run.recoilKicks);
    Play("Huntress", new SkillDef { activationState = typeof(FireSeekingArrow) }, "arrows", () => Run.orbEffects.Count(e => e != null));
}

void Play(string name, SkillDef primary, string what, Func<int> ordinary) {
    var body = Run.Spawn(primary, attackSpeed);
    body.GetComponent<HuntressTracker>().target = new GameObject("Target").AddComponent<HurtBox>();
    Run.Play(body, 1f);
    int count = Run.bullets.Count + Run.orbEffects.Count;
    System.Console.WriteLine($"  {name}: {count} {what} ({count - ordinary()} extra); {Run.bullets.Count(b => b.tracer)} tracers, "
        + $"{Run.bullets.Count(b => b.hit)} impacts, {Run.recoilKicks} recoil kicks, {Run.orbEffects.Count(e => e)} orb effects");
}
