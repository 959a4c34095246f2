// Stand-in for the game's entity states: the base states and the four primaries that the plugin patches,
// written so that their compiled IL has the shapes the plugin looks for.
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.Orbs;
using RoR2.Skills;
using UnityEngine;

namespace EntityStates {
    /// <summary>
    /// Imitates the game's entity states: EntityState advances fixedAge by one fixed step per
    /// FixedUpdate, BaseState takes attackSpeedStat from the body on entry, and the four primaries
    /// derive a duration, refire interval or countdown from it, fire through FireBullet or
    /// FireOrbArrow, and hand the machine to the main state or a next state when time or input runs
    /// out.
    /// </summary>
    public enum InterruptPriority { Any, Skill, PrioritySkill }
    // A plain state; the state machines' main state.
    public class EntityState {
        public EntityStateMachine outer;
        public float fixedAge;
        public GameObject gameObject => outer.gameObject;
        /// <summary>
        /// Always true here; in the game it depends on network authority over the object.
        /// </summary>
        public bool isAuthority => true;
        public CharacterBody characterBody => gameObject.GetComponent<CharacterBody>();
        public CharacterMotor characterMotor => gameObject.GetComponent<CharacterMotor>();
        public InputBankTest inputBank => gameObject.GetComponent<InputBankTest>();
        public SkillLocator skillLocator => gameObject.GetComponent<SkillLocator>();
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        /// <summary>
        /// Both overloads do nothing here, where the game plays the named animation state.
        /// </summary>
        public void PlayAnimation(string layerName, int animationStateHash) { }
        public void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration, float crossfadeDuration) { }
        /// <summary>
        /// A fixed forward ray from the origin, where the game aims along the body's input.
        /// </summary>
        public Ray GetAimRay() => new(default, new Vector3(0f, 0f, 1f));
    }
    public class BaseState : EntityState {
        public float attackSpeedStat = 1f;
        public override void OnEnter() => attackSpeedStat = characterBody.attackSpeed;
        /// <summary>
        /// Recoil here only increments Run.recoilKicks, which the tests count; no camera kick is
        /// applied as in the game.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax) => Run.recoilKicks++;
    }
    public class BaseSkillState : BaseState {
        public GenericSkill activatorSkillSlot;
        public bool IsKeyDownAuthority() => inputBank.skill1.down;
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
namespace EntityStates.Commando.CommandoWeapon {
    public class FirePistol2 : BaseSkillState {
        public static float baseDuration = 0.2f;
        public static int FirePistolLeftStateHash = 1, FirePistolRightStateHash = 2;
        public float duration;
        // Fires from the muzzle of its step.
        public override void OnEnter() {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            FireBullet(((SteppedSkillDef.InstanceData)activatorSkillSlot.skillInstanceData).step % 2 == 0 ? "MuzzleLeft" : "MuzzleRight");
        }
        public void FireBullet(string targetMuzzle) {
            AddRecoil(-0.4f, -0.8f, -0.3f, 0.3f);
            new BulletAttack { muzzleName = targetMuzzle }.Fire();
        }
        public override void FixedUpdate() {
            base.FixedUpdate();
            if (fixedAge >= duration && isAuthority) {
                outer.SetNextStateToMain();
            }
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
namespace EntityStates.Toolbot {
    public class BaseNailgunState : BaseSkillState {
        public static float spreadPitchScale = 0.5f, spreadYawScale = 1f;
        public static string fireSoundString = "Play_MULT_m1_smg_shoot";
        public float refireStopwatch, duration;
        public bool isInDualWield;
        public void FireBullet(Ray aimRay, int bulletCount, float spreadPitchScale, float spreadYawScale) {
            AddRecoil(-0.6f, 0.6f, -0.6f, 0.6f);
            new BulletAttack { muzzleName = "Muzzle", bulletCount = bulletCount }.Fire();
        }
        public void PlayGenericFireAnim(GameObject gameObject, SkillLocator skillLocator, float duration) { }
    }
    // Fires one nail each refire interval while the key is held, then spins down.
    public class FireNailgun : BaseNailgunState {
        public static float baseRefireInterval = 0.066f;
        public override void OnEnter() {
            base.OnEnter();
            duration = baseRefireInterval / attackSpeedStat;
        }
        public override void OnExit() => base.OnExit();
        public override void FixedUpdate() {
            base.FixedUpdate();
            refireStopwatch += Time.fixedDeltaTime;
            if (refireStopwatch >= duration) {
                refireStopwatch -= duration;
                FireBullet(GetAimRay(), 1, spreadPitchScale, spreadYawScale);
            }
            if (isAuthority && !IsKeyDownAuthority()) {
                outer.SetNextState(new NailgunSpinDown());
            }
        }
    }
    public class NailgunSpinDown : BaseNailgunState {
        public static string spinDownSound = "Play_MULT_m1_smg_spinDown";
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }
    public class NailgunFinalBurst : BaseNailgunState {
        public static int finalBurstBulletCount = 8;
        public static string burstSound = "Play_MULT_m1_smg_finalBurst";
        public static float selfForce = 1000f;
    }
}
namespace EntityStates.VoidSurvivor.Weapon {
    // Fires a beam each time the countdown runs out.
    public class FireCorruptHandBeam : BaseSkillState {
        public static float tickRate = 5f;
        public float fireCountdown;
        public override void FixedUpdate() {
            base.FixedUpdate();
            fireCountdown -= Time.fixedDeltaTime;
            if (fireCountdown <= 0f) {
                fireCountdown = 1f / tickRate / attackSpeedStat;
                FireBullet();
            }
            if (isAuthority && !IsKeyDownAuthority()) {
                outer.SetNextStateToMain();
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireBullet() {
            AddRecoil(-0.2f, 0.2f, -0.2f, 0.2f);
            new BulletAttack { muzzleName = "MuzzleHandBeam" }.Fire();
        }
    }
}
namespace EntityStates.Huntress.HuntressWeapon {
    // Its animation times the arrows, fired in the second half of the duration.
    public class FireSeekingArrow : BaseState {
        public static float baseDuration = 0.75f;
        public int maxArrowCount = 1, firedArrowCount;
        public float arrowReloadTimer, duration;
        public Animator animator;
        public HuntressTracker huntressTracker;
        public override void OnEnter() {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            animator = gameObject.GetComponent<Animator>();
            huntressTracker = gameObject.GetComponent<HuntressTracker>();
        }
        public override void OnExit() => base.OnExit();
        public override void FixedUpdate() {
            base.FixedUpdate();
            arrowReloadTimer -= Time.fixedDeltaTime;
            if (animator.speed * fixedAge >= duration * 0.5f) {
                FireOrbArrow();
            }
            if (fixedAge >= duration && isAuthority) {
                outer.SetNextStateToMain();
            }
        }
        public void FireOrbArrow() {
            if (firedArrowCount >= maxArrowCount || arrowReloadTimer > 0f) return;
            firedArrowCount++;
            arrowReloadTimer = duration * 0.5f / maxArrowCount;
            OrbManager.AddOrb(CreateArrowOrb());
        }
        protected virtual Orb CreateArrowOrb() => new HuntressArrowOrb();
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
    public class FireFlurrySeekingArrow : FireSeekingArrow {
        public new static float baseDuration = 1.5f;
        public override void OnEnter() {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            maxArrowCount = 3;
        }
        protected override Orb CreateArrowOrb() => new HuntressFlurryArrowOrb();
    }
}
