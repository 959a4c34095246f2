/*
 * Makes Commando's primary double-pistol fire keep up with very high attack speed. Setup writes a
 * shorter base duration into the FirePistol2 state configuration and installs two hooks. The
 * FixedUpdate patch runs while the key is held: it fires one shot for each whole duration that
 * passed this frame, then restarts the skill. Around that restart it raises the shared interrupt
 * flag, which the priority hook reads so the running state can be replaced at once. The leftover
 * time is carried into the next state.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using RoR2;
using BepInEx.Bootstrap;
using System.Runtime.CompilerServices;
using Lanrania;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection;
using EntityStates;
using MonoMod.Cil;
using Mono.Cecil.Cil;

namespace UncapAttackSpeed
{
    static class Commando
    {
        /// <summary>
        /// Written into the FirePistol2 state configuration as baseDuration during setup.
        /// </summary>
        internal const float baseDuration = 0.1666f;
        /// <summary>
        /// True only while the FixedUpdate patch calls OnExecute, so the priority hook returns Any
        /// for just that call.
        /// </summary>
        static bool interrupt = false;
        internal static void DoSetup()
        {
            HookManager.Hook(typeof(EntityStates.Commando.CommandoWeapon.FirePistol2).GetMethod("FixedUpdate"), new ILContext.Manipulator(IL_FirePistol2_FixedUpdate_ExtraAttacks));
            HookManager.Hook(typeof(EntityStates.Commando.CommandoWeapon.FirePistol2).GetMethod("GetMinimumInterruptPriority"), new Func<Func<EntityStates.Commando.CommandoWeapon.FirePistol2, InterruptPriority>, EntityStates.Commando.CommandoWeapon.FirePistol2, InterruptPriority>(On_FirePistol2_Priority_AfterDuration));
            Utilities.DoAddressable<EntityStateConfiguration>("RoR2/Base/Commando/EntityStates.Commando.CommandoWeapon.FirePistol2.asset",
            (RoR2.EntityStateConfiguration a) =>
            {
                Utilities.ModifyStateConfig(a, "baseDuration", baseDuration);
            });
        }
        static void IL_FirePistol2_FixedUpdate_ExtraAttacks(ILContext il)
        {   
            var c = new ILCursor(il);

            // MoveType.AfterLabel places the new code where branches aimed at the first this.outer
            // load will land, so every path to the state transition runs the delegate first.
            if (!c.TryGotoNext(MoveType.AfterLabel,
                x => x.MatchLdarg(0),
                x => x.MatchLdfld<EntityState>("outer")
                ))
            {
                log.LogErrorCaller(c, "commando state transition");
                return;
            }
            c.Emit(OpCodes.Ldarg_0);
            // Returns false to fall through to the original transition when the key is up or the
            // slot has no stepped instance data; returns true once it has fired and restarted.
            c.EmitDelegate<Func<EntityStates.Commando.CommandoWeapon.FirePistol2, bool>>((self) =>
            {
                RoR2.Skills.SteppedSkillDef.InstanceData data;
                if (!self.IsKeyDownAuthority() || (data = self.activatorSkillSlot.skillInstanceData as RoR2.Skills.SteppedSkillDef.InstanceData) == null)
                {
                    return false;
                }
                // Time past one duration; each whole duration in it is one more shot. E.g.
                // duration 0.05 and fixedAge 0.17 give excess 0.12, two extra shots, and 0.02 left
                // over.
                var excess = (self.fixedAge - self.duration);
                while (excess >= self.duration)
                {
                    excess -= self.duration;
                    // Marks the next bullet as extra so Main's hooks can drop its tracer, impact
                    // and recoil; it is cleared again after the shot.
                    Main.extraAttacks = 1;
                    // step cycles 0, 1, 0: from 1 it reaches 2, wraps to 0, and that shot comes
                    // from the left pistol.
                    data.step++;
                    if (data.step >= 2)
                    {
                        data.step = 0;
                    }
                    if (data.step % 2 == 0)
                    {
                        self.PlayAnimation("Gesture Additive, Left", EntityStates.Commando.CommandoWeapon.FirePistol2.FirePistolLeftStateHash);
                        self.FireBullet("MuzzleLeft");
                    }
                    else
                    {
                        self.PlayAnimation("Gesture Additive, Right", EntityStates.Commando.CommandoWeapon.FirePistol2.FirePistolRightStateHash);
                        self.FireBullet("MuzzleRight");
                    }
                    Main.extraAttacks = 0;
                }
                // The flag is up only around OnExecute, so the running state reports
                // InterruptPriority.Any just while the skill restarts.
                interrupt = true;
                self.activatorSkillSlot.OnExecute();
                interrupt = false;
                // Carries the remainder into the next FirePistol2 so the time is not lost between
                // states.
                if (self.outer.nextState is EntityStates.Commando.CommandoWeapon.FirePistol2 next)
                {
                    next.fixedAge = excess;
                }
                return true;
            });
            // If the delegate returns true, ret skips the original code; if false, control
            // branches to the instruction that first stood at the cursor.
            c.Emit(OpCodes.Brfalse, c.Next);
            c.Emit(OpCodes.Ret);
        }
        /// <summary>
        /// Outside the flagged window the game's own priority stands.
        /// </summary>
        static InterruptPriority On_FirePistol2_Priority_AfterDuration(Func<EntityStates.Commando.CommandoWeapon.FirePistol2, InterruptPriority> orig, EntityStates.Commando.CommandoWeapon.FirePistol2 self)
        {
            if (interrupt)
            {
                return InterruptPriority.Any;
            }
            else return orig(self);
        }
    }
}
