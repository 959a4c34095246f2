/*
 * Changes the Void Fiend corrupted hand beam so that a single fixed update can fire several
 * bullets. An IL hook turns the fire countdown into a loop, a wrapper around FireBullet sets
 * Main.extraAttacks for some shots, and the beam's state configuration asset gets its tick rate
 * overwritten. DoSetup installs all three changes.
 */
using System;
using Lanrania;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using EntityStates.VoidSurvivor.Weapon;

namespace UncapAttackSpeed
{
    internal static class VoidFiend
    {
        /// <summary>
        /// Written into the beam's entity state configuration asset under the field named tickRate.
        /// </summary>
        internal const float tickRate = 7.5f;

        internal static void DoSetup()
        {
            HookManager.Hook(typeof(FireCorruptHandBeam), nameof(FireCorruptHandBeam.FixedUpdate), IL_FireCorruptHandBeam_FixedUpdate_ExtraAttacks);
            HookManager.Hook(typeof(FireCorruptHandBeam), nameof(FireCorruptHandBeam.FireBullet), new Action<Action<FireCorruptHandBeam>, FireCorruptHandBeam>(On_FireCorruptHandBeam_FireBullet_RemoveEffects));

            Utilities.DoAddressable<RoR2.EntityStateConfiguration>("RoR2/DLC1/VoidSurvivor/EntityStates.VoidSurvivor.Weapon.FireCorruptHandBeam.asset", (a) =>
            {
                Utilities.ModifyStateConfig(a, nameof(FireCorruptHandBeam.tickRate), tickRate);
            }, false);
        }

        private static void IL_FireCorruptHandBeam_FixedUpdate_ExtraAttacks(ILContext il)
        {
            ILCursor c = new ILCursor(il);
            // This pattern matches where the fire countdown is read and compared against a
            // constant; the label placed there is the loop's target.
            if (c.TryGotoNext(
                (a) => a.MatchLdarg(0),
                (a) => a.MatchLdfld<FireCorruptHandBeam>(nameof(FireCorruptHandBeam.fireCountdown)),
                (a) => a.MatchLdcR4(out _)
                ))
            {
                var countdownCheck = c.MarkLabel();

                if (c.TryGotoNext((a) => a.MatchStfld<FireCorruptHandBeam>(nameof(FireCorruptHandBeam.fireCountdown))))
                {
                    // This step runs before the store, so the newly computed value is added to the
                    // current countdown instead of replacing it, and leftover time carries over
                    // between shots.
                    c.Emit(OpCodes.Ldarg_0);
                    c.Emit<FireCorruptHandBeam>(OpCodes.Ldfld, nameof(FireCorruptHandBeam.fireCountdown));
                    c.Emit(OpCodes.Add);

                    if (c.TryGotoNext(MoveType.After, (a) => a.MatchCallOrCallvirt<FireCorruptHandBeam>(nameof(FireCorruptHandBeam.FireBullet))))
                    {
                        // Jumping back to the countdown check after each FireBullet lets the beam
                        // fire again in the same update until the countdown passes the check.
                        c.Emit(OpCodes.Br, countdownCheck);
                        return;
                    }
                }
            }
            // This line is reached only when one of the three matches fails, because success
            // returns early.
            log.error($"Failed to find IL for {nameof(IL_FireCorruptHandBeam_FixedUpdate_ExtraAttacks)}\n{c}");
        }

        private static void On_FireCorruptHandBeam_FireBullet_RemoveEffects(Action<FireCorruptHandBeam> orig, FireCorruptHandBeam self)
        {
            // Main.extraAttacks is 1 only for the duration of this call and goes back to 0
            // afterwards.
            if (self.fireCountdown <= 0)
            {
                Main.extraAttacks = 1;
                orig(self);
                Main.extraAttacks = 0;
                return;
            }
            orig(self);
        }
    }

    /// <summary>
    /// The values are distinct bits, so Tracers | Impacts equals 3.
    /// </summary>
    [System.Flags]
    internal enum EffectsFlags
    {
        None = 0,
        Tracers = 1,
        Impacts = 2
    }
}
