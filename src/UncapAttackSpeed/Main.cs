/*
 * Plugin entry point: loads configuration, runs each survivor's setup, and installs two global
 * hooks that act on shots marked as extra. The public extraAttacks counter is the shared state.
 * The survivor patches set it around their extra shots. The bullet hook spends one unit per
 * FireSingle to strip tracers or impacts as configured, and the recoil hook skips recoil while the
 * counter is nonzero.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using RoR2;
using BepInEx.Bootstrap;
using System;
using System.Runtime.CompilerServices;
using EntityStates;
using Lanrania;
using System.Reflection.Emit;
using RoR2.Skills;

namespace UncapAttackSpeed
{
    [BepInPlugin("lanrania.uncapattackspeed", "UncapAttackSpeed", "2.0.4")]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
	public class Main : BaseUnityPlugin
	{
        /// <summary>
        /// Number of upcoming bullets to treat as extra; zero means normal firing.
        /// </summary>
        public static int extraAttacks = 0;
        void Awake()
        {
            // Config is loaded before the setups and hooks that read its entries.
            UncapAttackSpeed.Config.DoConfig(this.Config);
            Commando.DoSetup();
            Nailgun.DoSetup();
            VoidFiend.DoSetup();
            Huntress.DoSetup();
            // Tied to the disableExtraEffects entry, with a predicate that is true for any value
            // other than None.
            HookManager.HookConfig(UncapAttackSpeed.Config.disableExtraEffects, (EffectsFlags a) => a != EffectsFlags.None, typeof(BulletAttack), nameof(BulletAttack.FireSingle), new Action<Action<BulletAttack, BulletAttack.FireSingleArgs>, BulletAttack, BulletAttack.FireSingleArgs>(On_BulletAttack_FireSingle_RemoveTracer));
            HookManager.Hook(typeof(BaseState), nameof(BaseState.AddRecoil), new Action<Action<BaseState, float, float, float, float>, BaseState, float, float, float, float>(On_BaseState_AddRecoil_RemoveRecoil));          
        }


        static void On_BulletAttack_FireSingle_RemoveTracer(Action<BulletAttack, BulletAttack.FireSingleArgs> orig, BulletAttack self, BulletAttack.FireSingleArgs args)
        {
            if (extraAttacks > 0)
            {
                var res = UncapAttackSpeed.Config.disableExtraEffects.Value;

                // One unit is spent per FireSingle, so marking n extra shots affects the next n
                // bullets; e.g. Nailgun marking 2 strips effects from the first two bullets.
                extraAttacks--;
                var oldt = self.tracerEffectPrefab;
                var oldi = self.hitEffectPrefab;
                if ((res & EffectsFlags.Tracers) != 0)
                {
                    self.tracerEffectPrefab = null;
                }
                if ((res & EffectsFlags.Impacts) != 0)
                {
                    self.hitEffectPrefab = null;
                }
                // Only the prefabs cleared above are put back after the shot.
                orig(self, args);
                if ((res & EffectsFlags.Tracers) != 0)
                {
                    self.tracerEffectPrefab = oldt;
                }
                if ((res & EffectsFlags.Impacts) != 0)
                {
                    self.hitEffectPrefab = oldi;
                }
            }
            else orig(self, args);
        }

        static void On_BaseState_AddRecoil_RemoveRecoil(Action<BaseState, float, float, float, float> orig, BaseState self, float verticalMin, float verticalMax, float horizontalMin, float horizontalMax)
        {
            // Recoil is dropped entirely while any extra shot is marked.
            if (extraAttacks == 0)
            {
                orig(self, verticalMin, verticalMax, horizontalMin, horizontalMax);
            }
        }
    }
}
