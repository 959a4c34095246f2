// Stand-in for the game: its catalogue of state configurations, characters with a primary skill, the fixed ticks
// that play them, bullets, orbs and the console. What each attack showed is recorded on Run for the host to read.
using System.Reflection;
using System.Runtime.CompilerServices;
using EntityStates;
using HG.GeneralSerializer;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2 {
    public static class Run {
        public static List<(BulletAttack attack, GameObject tracer, GameObject hit)> bullets = new();
        public static List<GameObject> orbEffects = new();
        public static int recoilKicks;

        // Fills the catalogue with each state's configuration, holding its current values; this host is the server.
        public static void Boot() {
            NetworkServer.active = true;
            foreach (var (folder, state, field) in new[] {
                ("RoR2/Base/Commando", typeof(EntityStates.Commando.CommandoWeapon.FirePistol2), "baseDuration"),
                ("RoR2/DLC1/VoidSurvivor", typeof(EntityStates.VoidSurvivor.Weapon.FireCorruptHandBeam), "tickRate"),
                ("RoR2/Base/Huntress", typeof(EntityStates.Huntress.HuntressWeapon.FireSeekingArrow), "baseDuration"),
                ("RoR2/Base/Huntress", typeof(EntityStates.Huntress.HuntressWeapon.FireFlurrySeekingArrow), "baseDuration") }) {
                var value = new SerializedValue { stringValue = StringSerializer.Serialize(typeof(float), state.GetField(field).GetValue(null)) };
                Addressables.catalogue[folder + "/" + state.FullName + ".asset"] = new EntityStateConfiguration {
                    name = state.FullName,
                    targetType = state,
                    serializedFieldsCollection = new() { serializedFields = [new() { fieldName = field, fieldValue = value }] }
                };
            }
        }
        // Applies every configuration, then makes a character whose primary skill is held.
        public static GameObject Spawn(SkillDef primary, float attackSpeed) {
            foreach (var asset in Addressables.catalogue.Values) (asset as EntityStateConfiguration)?.ApplyStaticConfiguration();
            var body = new GameObject("Body");
            body.AddComponent<CharacterBody>().attackSpeed = attackSpeed;
            body.AddComponent<CharacterMotor>();
            body.AddComponent<InputBankTest>().skill1.down = true;
            body.AddComponent<HuntressTracker>();
            body.AddComponent<Animator>();
            var skill = body.AddComponent<GenericSkill>();
            skill.stateMachine = body.AddComponent<EntityStateMachine>();
            skill.skillDef = primary;
            skill.skillInstanceData = primary.OnAssigned(skill);
            body.AddComponent<SkillLocator>().primary = skill;
            return body;
        }
        public static void Play(GameObject body, float seconds) {
            bullets.Clear();
            orbEffects.Clear();
            recoilKicks = 0;
            var skill = body.GetComponent<SkillLocator>().primary;
            for (int tick = 0; tick < Math.Round(seconds / Time.fixedDeltaTime); tick++) {
                if (body.GetComponent<InputBankTest>().skill1.down) skill.ExecuteIfReady();
                skill.stateMachine.FixedUpdate();
            }
        }
    }
    public class EntityStateMachine : MonoBehaviour {
        public EntityState state, nextState;
        public void SetNextState(EntityState newNextState) {
            newNextState.outer = this;
            nextState = newNextState;
        }
        /// <summary>
        /// The main state here is always a bare EntityState, whereas the game creates an instance
        /// of the machine's mainStateType.
        /// </summary>
        public void SetNextStateToMain() => SetNextState(new EntityState());
        public bool CanInterruptState(InterruptPriority priority) => !((nextState ?? state)?.GetMinimumInterruptPriority() > priority);
        public void SetInterruptState(EntityState newNextState, InterruptPriority priority) {
            if (CanInterruptState(priority)) SetNextState(newNextState);
        }
        public void FixedUpdate() {
            if (nextState != null) {
                state?.OnExit();
                state = nextState;
                nextState = null;
                state.OnEnter();
            }
            state?.FixedUpdate();
        }
    }
    public class GenericSkill : MonoBehaviour {
        public SkillDef skillDef;
        public SkillDef.BaseSkillInstanceData skillInstanceData;
        public EntityStateMachine stateMachine;
        public void ExecuteIfReady() {
            // Only interruptibility is checked. In the game a skill also needs stock and a
            // finished cooldown, and it spends a stock when it fires.
            if (stateMachine.CanInterruptState(skillDef.interruptPriority)) OnExecute();
        }
        public void OnExecute() => skillDef.OnExecute(this);
    }
    public class SkillLocator : MonoBehaviour {
        public GenericSkill primary;
    }
    public class InputBankTest : MonoBehaviour {
        public struct ButtonState {
            public bool down;
        }
        public ButtonState skill1;
    }
    public class CharacterBody : MonoBehaviour {
        public float attackSpeed = 1f;
        /// <summary>
        /// Bloom is ignored here, whereas the game widens the body's spread.
        /// </summary>
        public void SetSpreadBloom(float value, bool canOnlyIncreaseBloom = true) { }
    }
    public class CharacterMotor : MonoBehaviour {
        public bool isGrounded = true;
        public float mass = 100f;
        public Vector3 velocity;
        /// <summary>
        /// The alwaysApply and disableAirControlUntilCollision flags are ignored here, though the
        /// game's motor acts on both.
        /// </summary>
        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false) => velocity += force * (1f / mass);
    }
    public class HuntressTracker : MonoBehaviour {
        public HurtBox target;
        public HurtBox GetTrackingTarget() => target;
    }
    public class HurtBox : MonoBehaviour { }
    /// <summary>
    /// No ray is cast and no damage is dealt. Each bullet only records its effect prefabs on Run,
    /// where the game's BulletAttack traces hits and spawns those effects.
    /// </summary>
    public class BulletAttack {
        public struct FireSingleArgs { }
        static readonly GameObject tracer = new("Tracer"), impact = new("Impact");
        public GameObject tracerEffectPrefab = tracer, hitEffectPrefab = impact;
        public string muzzleName;
        public int bulletCount = 1;
        public void Fire() {
            for (int i = 0; i < bulletCount; i++) FireSingle(new FireSingleArgs());
        }
        // Records the effects this bullet spawns.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireSingle(FireSingleArgs args) => Run.bullets.Add((this, tracerEffectPrefab, hitEffectPrefab));
    }
    public static class Util {
        /// <summary>
        /// No sound plays and both return 0, whereas the game posts the sound event and returns its
        /// id.
        /// </summary>
        public static uint PlaySound(string soundString, GameObject gameObject) => 0;
        public static uint PlayAttackSpeedSound(string soundString, GameObject gameObject, float attackSpeedStat) => 0;
    }
    public class EntityStateConfiguration : ScriptableObject {
        public Type targetType;
        public SerializedFieldCollection serializedFieldsCollection;
        public void ApplyStaticConfiguration() {
            foreach (var field in serializedFieldsCollection.serializedFields) {
                var target = targetType.GetField(field.fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
                target.SetValue(null, field.fieldValue.objectValue ?? StringSerializer.Deserialize(target.FieldType, field.fieldValue.stringValue));
            }
        }
    }
    [AttributeUsage(AttributeTargets.Method)]
    public class ConCommandAttribute : Attribute {
        public string commandName, helpText;
        public ConVarFlags flags;
    }
    public enum ConVarFlags { None }
    public struct ConCommandArgs {
        public List<string> userArgs;
    }
    public static class Console {
        // Runs the [ConCommand] method of the loaded assemblies that the line's first word names.
        public static void SubmitCmd(string line) {
            // Words split only on spaces, so quoted arguments are not kept together as they are in
            // the game's console.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var game = typeof(Console).Assembly.GetName().Name;
            var command = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == game))
                .SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                .FirstOrDefault(m => words.Length > 0 && m.GetCustomAttribute<ConCommandAttribute>()?.commandName == words[0]);
            if (command == null) Debug.Log("Unknown command: " + line);
            else command.Invoke(null, [new ConCommandArgs { userArgs = words.Skip(1).ToList() }]);
        }
    }
}
namespace RoR2.Skills {
    public class SkillDef : ScriptableObject {
        public class BaseSkillInstanceData { }
        public Type activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public virtual BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => new();
        public virtual void OnExecute(GenericSkill skillSlot) {
            var state = (EntityState)Activator.CreateInstance(activationState);
            if (state is BaseSkillState skillState) skillState.activatorSkillSlot = skillSlot;
            skillSlot.stateMachine.SetInterruptState(state, interruptPriority);
        }
    }
    // Its step is the one of the state it made last; stepCount steps take turns.
    public class SteppedSkillDef : SkillDef {
        public class InstanceData : BaseSkillInstanceData {
            public int step = -1;
        }
        public int stepCount = 2;
        public override BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => new InstanceData();
        public override void OnExecute(GenericSkill skillSlot) {
            var data = (InstanceData)skillSlot.skillInstanceData;
            data.step = (data.step + 1) % stepCount;
            base.OnExecute(skillSlot);
        }
    }
}
namespace RoR2.Orbs {
    public class Orb {
        public virtual GameObject GetOrbEffect() => null;
    }
    public class HuntressArrowOrb : Orb {
        static readonly GameObject effect = new("HuntressArrowOrbEffect");
        public override GameObject GetOrbEffect() => effect;
    }
    public class HuntressFlurryArrowOrb : Orb {
        static readonly GameObject effect = new("HuntressFlurryArrowOrbEffect");
        public override GameObject GetOrbEffect() => effect;
    }
    /// <summary>
    /// Orbs neither travel nor arrive here, so they never reach their target as in the game.
    /// </summary>
    public static class OrbManager {
        // Shows the orb's effect as it launches.
        public static void AddOrb(Orb orb) => Run.orbEffects.Add(orb.GetOrbEffect());
    }
}
namespace HG.GeneralSerializer {
    public struct SerializedFieldCollection {
        public SerializedField[] serializedFields;
    }
    public struct SerializedField {
        public string fieldName;
        public SerializedValue fieldValue;
    }
    public struct SerializedValue {
        public UnityEngine.Object objectValue;
        public string stringValue;
    }
    public static class StringSerializer {
        /// <summary>
        /// Only primitives, enums and strings are handled here, while the game's serializer also
        /// handles types such as Vector3 and Color.
        /// </summary>
        public static bool CanSerializeType(Type type) => type.IsPrimitive || type.IsEnum || type == typeof(string);
        public static string Serialize(Type type, object value) => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        public static object Deserialize(Type type, string text) => type.IsEnum ? Enum.Parse(type, text) : Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
    }
}
namespace RoR2BepInExPack.Utilities {
    public class FixedConditionalWeakTable<TKey, TValue> where TKey : class where TValue : class {
        readonly ConditionalWeakTable<TKey, TValue> table = new();
        public TValue GetValue(TKey key, Func<TKey, TValue> createValueCallback) => table.GetValue(key, k => createValueCallback(k));
    }
}
