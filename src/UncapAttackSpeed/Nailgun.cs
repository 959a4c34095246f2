/*
 * Adds catch-up bullets to FireNailgun and keeps the final burst when the state ends some other
 * way than its own transition. OnEnter registers each state in nailgunInstances, and the
 * FixedUpdate patch removes it just before its own SetNextState call. OnExit therefore finds the
 * state still listed only when it ended otherwise; if nailgunFinalBurst is on, it then replays a
 * final burst. The FixedUpdate patch also folds each whole duration stored in refireStopwatch into
 * the integer argument of the next FireBullet call and marks those bullets as extra.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using RoR2;
using BepInEx.Bootstrap;
using System.Runtime.CompilerServices;
using Lanrania;
using System.Linq.Expressions;
using System.Reflection;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using EntityStates.Toolbot;

namespace UncapAttackSpeed
{
    static class Nailgun
    {
        /// <summary>
        /// States that have entered but not reached the patched SetNextState; being in this list
        /// decides whether OnExit fires the burst.
        /// </summary>
        static List<FireNailgun> nailgunInstances = new List<FireNailgun>();
        internal static void DoSetup()
        {
            HookManager.Hook(typeof(FireNailgun).GetMethod("FixedUpdate"), new ILContext.Manipulator(IL_FireNailgun_FixedUpdate_ExtraAttacks));
            HookManager.Hook(typeof(FireNailgun).GetMethod("OnExit"), new Action<Action<FireNailgun>, FireNailgun>(On_FireNailgun_OnExit_ForceBurst));
            HookManager.Hook(typeof(FireNailgun).GetMethod("OnEnter"), new Action<Action<FireNailgun>, FireNailgun>(On_FireNailgun_OnEnter_Track));
        }
        static void IL_FireNailgun_FixedUpdate_ExtraAttacks(ILContext il)
        {
            var c = new ILCursor(il);

            if (c.TryGotoNext(x => x.MatchCallOrCallvirt<BaseNailgunState>(nameof(BaseNailgunState.FireBullet))))
            {
                // The cursor lands after the last integer constant before the FireBullet call; the
                // delegate result is added to that constant.
                if (c.TryGotoPrev(MoveType.After, x => x.MatchLdcI4(out var _)))
                {
                    c.Emit(OpCodes.Ldarg, 0);
                    c.EmitDelegate<Func<FireNailgun, int>>(self =>
                {
                    // Whole durations banked in the stopwatch; e.g. stopwatch 0.13 with duration
                    // 0.05 gives 2 and leaves 0.03.
                    int excess = Mathf.FloorToInt(self.refireStopwatch / self.duration);
                    if (excess > 0)
                    {
                        self.refireStopwatch -= excess * self.duration;
                        // Marks those bullets as extra for Main's effect and recoil hooks.
                        Main.extraAttacks = excess;
                        return excess;
                    }
                    return 0;
                });
                    c.Emit(OpCodes.Add);
                    if (c.TryGotoNext(MoveType.After, x => x.MatchCallOrCallvirt<BaseNailgunState>(nameof(BaseNailgunState.FireBullet))))
                    {
                        // Resets the counter after the call so no leftover marks reach later
                        // bullets.
                        c.Emit(OpCodes.Ldc_I4, 0);
                        c.Emit(OpCodes.Stsfld, typeof(Main).GetField("extraAttacks"));
                    }
                    else
                    {
                        log.error($"Failed to find BaseNailgunState.FireBullet\n{c}");
                    }
                    if (c.TryGotoNext(x => x.MatchCallOrCallvirt<EntityStateMachine>(nameof(EntityStateMachine.SetNextState))))
                    {
                        // Inserted before the SetNextState call while its arguments are already on
                        // the stack. It pushes the list and this, calls Remove and pops the bool
                        // result, leaving the stack as it was.
                        c.Emit(OpCodes.Ldsfld, typeof(Nailgun).GetField("nailgunInstances", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
                        c.Emit(OpCodes.Ldarg, 0);
                        c.Emit<List<FireNailgun>>(OpCodes.Call, nameof(List<FireNailgun>.Remove));
                        c.Emit(OpCodes.Pop);
                        return;
                    }
                    
                }
            }
            log.error($"Failed IL hook Nailgun\n{c}");
        }
        static void On_FireNailgun_OnEnter_Track(Action<FireNailgun> orig, FireNailgun self)
        {
            orig(self);
            nailgunInstances.Add(self);
        }
        static void On_FireNailgun_OnExit_ForceBurst(Action<FireNailgun> orig, FireNailgun self)
        {
            orig(self);
            // Not listed means FixedUpdate already removed the state on its own transition, or it
            // was never added; no burst then.
            if (!nailgunInstances.Contains(self)) return; 
            nailgunInstances.Remove(self);

            if (!Config.nailgunFinalBurst.Value) return;
            // Replays NailgunFinalBurst's effects: spin-down sound, full spread bloom,
            // finalBurstBulletCount bullets, an animation, a push and fire sounds.
            Util.PlayAttackSpeedSound(NailgunSpinDown.spinDownSound, self.gameObject, self.attackSpeedStat);
            self.characterBody.SetSpreadBloom(1f, false);
            var aimRay = self.GetAimRay();
            self.FireBullet(self.GetAimRay(), NailgunFinalBurst.finalBurstBulletCount, BaseNailgunState.spreadPitchScale, BaseNailgunState.spreadYawScale);
            if (!self.isInDualWield)
            {
                // Animation length shrinks with attack speed: 0.45 at speed 1, 0.15 at speed 3.
                self.PlayAnimation("Gesture, Additive", "FireGrenadeLauncher", "FireGrenadeLauncher.playbackRate", 0.45f / self.attackSpeedStat, 0f);
            }
            else
            {
                self.PlayGenericFireAnim(self.gameObject, self.skillLocator, 0.45f / self.attackSpeedStat);
            }
            Util.PlaySound(NailgunFinalBurst.burstSound, self.gameObject);
            if (self.isAuthority)
            {
                // The push points opposite the aim, is halved when grounded, scales with mass, and
                // is applied only with authority.
                float force = NailgunFinalBurst.selfForce * (self.characterMotor.isGrounded ? 0.5f : 1f) * self.characterMotor.mass;
                self.characterMotor.ApplyForce(aimRay.direction * -force, false, false);
            }
            Util.PlaySound(BaseNailgunState.fireSoundString, self.gameObject);
            Util.PlaySound(BaseNailgunState.fireSoundString, self.gameObject);
            Util.PlaySound(BaseNailgunState.fireSoundString, self.gameObject);
        }
    }
}
