/*
 * Lets Huntress's seeking-arrow primary keep up with high attack speed. Setup writes new base
 * durations into two state configurations, removes orb effects from arrows marked as extra, and
 * patches FireSeekingArrow in three places. The FixedUpdate patch fires on elapsed time instead of
 * the original condition. While the key is held and a target is tracked, it also restarts the
 * skill instead of returning to the main state, raising the interrupt flag that the priority hook
 * reads. On the server, OnExit fires any arrows still owed plus whole extra volleys for time past
 * the duration, and keeps the leftover fraction per skill instance for the next exit.
 */
using BepInEx;
using BepInEx.Configuration;
using Lanrania;
using EntityStates;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Skills;
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace UncapAttackSpeed
{
    static class Huntress
    {
        /// <summary>
        /// Written into the FireSeekingArrow and FireFlurrySeekingArrow configurations
        /// respectively.
        /// </summary>
        internal const float sbaseDuration = 0.5166f;
        internal const float fbaseDuration = 1.3333f;
        static bool interrupt = false;
        internal static void DoSetup()
        {
            HookManager.Hook(typeof(EntityStates.Huntress.HuntressWeapon.FireSeekingArrow),"FixedUpdate",new ILContext.Manipulator(IL_FireSeekingArrow_FixedUpdate_FireEarlyAndChain));
            HookManager.Hook(typeof(EntityStates.Huntress.HuntressWeapon.FireSeekingArrow),"GetMinimumInterruptPriority",new Func<Func<EntityStates.Huntress.HuntressWeapon.FireSeekingArrow, InterruptPriority>, EntityStates.Huntress.HuntressWeapon.FireSeekingArrow, InterruptPriority>(On_FireSeekingArrow_Priority_AfterDuration));
            HookManager.Hook(typeof(EntityStates.Huntress.HuntressWeapon.FireSeekingArrow),"OnExit",new Action<Action<EntityStates.Huntress.HuntressWeapon.FireSeekingArrow>,EntityStates.Huntress.HuntressWeapon.FireSeekingArrow>(On_FireSeekingArrow_OnExit_Excess));
            // While extraAttacks is nonzero, arrows get a null orb effect, so only normally fired
            // arrows show one.
            HookManager.Hook(typeof(RoR2.Orbs.HuntressArrowOrb),"GetOrbEffect",new Func<Func<RoR2.Orbs.HuntressArrowOrb, GameObject>,RoR2.Orbs.HuntressArrowOrb,GameObject>((orig,self)=>(Main.extraAttacks==0)?orig(self):null));
            HookManager.Hook(typeof(RoR2.Orbs.HuntressFlurryArrowOrb),"GetOrbEffect",new Func<Func<RoR2.Orbs.HuntressFlurryArrowOrb, GameObject>,RoR2.Orbs.HuntressFlurryArrowOrb,GameObject>((orig,self)=>(Main.extraAttacks==0)?orig(self):null));
            Utilities.DoAddressable<EntityStateConfiguration>("RoR2/Base/Huntress/EntityStates.Huntress.HuntressWeapon.FireSeekingArrow.asset",(a)=>Utilities.ModifyStateConfig(a,"baseDuration",sbaseDuration));
            Utilities.DoAddressable<EntityStateConfiguration>("RoR2/Base/Huntress/EntityStates.Huntress.HuntressWeapon.FireFlurrySeekingArrow.asset",(a)=>Utilities.ModifyStateConfig(a,"baseDuration",fbaseDuration));
        }
        static void IL_FireSeekingArrow_FixedUpdate_FireEarlyAndChain(ILContext context)
        {
            var c = new ILCursor(context);

            bool found = false;
            // The cursor stops before the this.animator load; fireCalls holds cursors at each
            // later FireOrbArrow call and leaves c where it is.
            if (c.TryGotoNext(x => x.MatchLdarg(0), x => x.MatchLdfld(typeof(EntityStates.Huntress.HuntressWeapon.FireSeekingArrow), nameof(EntityStates.Huntress.HuntressWeapon.FireSeekingArrow.animator))))
            {
                if (c.TryFindNext(out var fireCalls, x => x.MatchCall(typeof(EntityStates.Huntress.HuntressWeapon.FireSeekingArrow), nameof(EntityStates.Huntress.HuntressWeapon.FireSeekingArrow.FireOrbArrow))))
                {
                    c.Emit(OpCodes.Ldarg_0);
                    // Pushes true once at least half the duration has passed, e.g. fixedAge 0.2
                    // with duration 0.4.
                    c.EmitDelegate<Func<EntityStates.Huntress.HuntressWeapon.FireSeekingArrow,bool>>(self=>self.fixedAge>=self.duration/2);
                    var fireCall = fireCalls[0];
                    // Steps back to the this load that starts the FireOrbArrow call, so the branch
                    // target includes the call's argument.
                    if (fireCall.TryGotoPrev(x => x.MatchLdarg(0)))
                    {
                        // If half the duration has passed, jump straight to the fire call.
                        // Otherwise the unconditional branch emitted next skips past the call.
                        // Either way the original code between the animator load and the call
                        // never runs.
                        c.Emit(OpCodes.Brtrue, fireCall.MarkLabel());
                        if (fireCall.TryGotoNext(MoveType.After, x => x.MatchCall(typeof(EntityStates.Huntress.HuntressWeapon.FireSeekingArrow), nameof(EntityStates.Huntress.HuntressWeapon.FireSeekingArrow.FireOrbArrow))))
                        {
                            c.Emit(OpCodes.Br, fireCall.MarkLabel());
                            found = true;
                        }
                    }

                }
            }
            if (!found)
            {
                log.error($"Failed to find IL FireSeekingArrow_FixedUpdate duration\n{c}");
            }
            // The second patch goes before the this load that begins the SetNextStateToMain call.
            if (c.TryGotoNext(x => x.MatchCallOrCallvirt(typeof(RoR2.EntityStateMachine), nameof(RoR2.EntityStateMachine.SetNextStateToMain))))
            {
                if (c.TryGotoPrev(x => x.MatchLdarg(0)))
                {
                    c.Emit(OpCodes.Ldarg_0);
                    c.EmitDelegate<Func<EntityStates.Huntress.HuntressWeapon.FireSeekingArrow, bool>>(self =>
                    {
                        // Unity objects test false when null or destroyed; if any check fails, the
                        // original return to the main state runs.
                        if (!self.inputBank.skill1.down || !self.huntressTracker || !self.huntressTracker.GetTrackingTarget()) return false;
                        interrupt = true;
                        // Restarts the primary while interrupt is set, so the current state yields
                        // with priority Any.
                        self.skillLocator.primary.OnExecute();
                        interrupt = false;
                        return true;
                    });
                    c.Emit(OpCodes.Brfalse, c.Next);
                    c.Emit(OpCodes.Ret);
                    return;
                }
            }
            log.error($"Failed to find IL FireSeekingArrow_FixedUpdate nextState\n{c}");
        }

        static void On_FireSeekingArrow_OnExit_Excess(Action<EntityStates.Huntress.HuntressWeapon.FireSeekingArrow> orig, EntityStates.Huntress.HuntressWeapon.FireSeekingArrow self)
        {
            orig(self);
            // Only the server fires extra arrows; the loop that follows first fires any arrows of
            // this volley not yet shot.
            if (!NetworkServer.active) return;

            while(self.firedArrowCount<self.maxArrowCount) FireExcess(self);

            var data = self.skillLocator.primary.skillInstanceData;
            if (data == null) return;

            // The leftover fraction is kept per skill instance data object, fetched or created
            // with AttackFraction.Constructor.
            AttackFraction fraction = (AttackFraction.skillInstanceToAttackFraction.GetValue(data, AttackFraction.Constructor));
            // Division binds first: time past the duration counted in durations, plus the stored
            // fraction. E.g. duration 0.2, fixedAge 0.5 and stored 0.3 give 1.5 + 0.3 = 1.8, so
            // one extra volley is fired and 0.8 is stored.
            var excess = (self.fixedAge - self.duration) / self.duration+fraction.attackFraction;
            while(excess>=1f)
            {
                for(var i=0;i<self.maxArrowCount;i++)
                {
                    // Decrementing before each shot keeps firedArrowCount at maxArrowCount after
                    // the forced volley.
                    self.firedArrowCount--;
                    FireExcess(self);
                }
                excess--;
            }

            fraction.attackFraction = excess;
        }
        static void FireExcess(EntityStates.Huntress.HuntressWeapon.FireSeekingArrow self)
        {
            // Clears the reload timer before each forced shot. It also sets extraAttacks around
            // FireOrbArrow so the orb effect hooks drop that arrow's effect.
            self.arrowReloadTimer = 0f;
            Main.extraAttacks = 1;
            self.FireOrbArrow();
            Main.extraAttacks = 0;
        }
        static InterruptPriority On_FireSeekingArrow_Priority_AfterDuration(Func<EntityStates.Huntress.HuntressWeapon.FireSeekingArrow, InterruptPriority> orig, EntityStates.Huntress.HuntressWeapon.FireSeekingArrow self)
        {
            if(interrupt) return InterruptPriority.Any;
            else return orig(self);
        }
    }
}
