/*
 * Holds a float for each skill instance data object in a weak table, so each entry lives only as
 * long as its skill instance.
 */
using RoR2;
using RoR2.Skills;
using RoR2BepInExPack.Utilities;

namespace UncapAttackSpeed {
    class AttackFraction {
        public float attackFraction;

        internal static FixedConditionalWeakTable<SkillDef.BaseSkillInstanceData, AttackFraction> skillInstanceToAttackFraction = new FixedConditionalWeakTable<SkillDef.BaseSkillInstanceData, AttackFraction>();

        public static AttackFraction Constructor(object a) => new AttackFraction();
    }
}
