// Stand-in for MonoMod: IL editing with ILContext and ILCursor over Mono.Cecil instructions, and ILHook and Hook,
// applied at run time through Lib.Harmony.
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using CecilCodes = Mono.Cecil.Cil.OpCodes;
using Code = Mono.Cecil.Cil.Code;
using CecilOpCode = Mono.Cecil.Cil.OpCode;
using EmitCodes = System.Reflection.Emit.OpCodes;
using EmitOpCode = System.Reflection.Emit.OpCode;

namespace MonoMod.Cil {
    public enum MoveType { Before, AfterLabel, After }
    public class ILLabel {
        public Instruction Target;
    }
    /// <summary>
    /// Holds only the instruction list. MonoMod's ILContext also gives the method, its body with
    /// variables and handlers, and an IL processor.
    /// </summary>
    public class ILContext(List<Instruction> instrs) {
        public delegate void Manipulator(ILContext il);
        public List<Instruction> Instrs => instrs;
        internal readonly List<ILLabel> labels = new();
    }
    // Sits before Next, and moves with that instruction when others are inserted elsewhere.
    public class ILCursor(ILContext context) {
        internal static readonly List<Delegate> delegates = new();
        public Instruction Next = context.Instrs.FirstOrDefault();
        bool moveLabels;
        Instruction lastFound;
        int lastDirection;
        List<Instruction> Instrs => context.Instrs;
        int Index => Next == null ? Instrs.Count : Instrs.IndexOf(Next);

        public bool TryGotoNext(params Func<Instruction, bool>[] predicates) => TryGotoNext(MoveType.Before, predicates);
        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates) => Goto(1, moveType, predicates);
        public bool TryGotoPrev(params Func<Instruction, bool>[] predicates) => TryGotoPrev(MoveType.Before, predicates);
        public bool TryGotoPrev(MoveType moveType, params Func<Instruction, bool>[] predicates) => Goto(-1, moveType, predicates);
        bool Goto(int direction, MoveType moveType, Func<Instruction, bool>[] predicates) {
            for (int i = direction > 0 ? Index : Index - 1; i >= 0 && i + predicates.Length <= Instrs.Count; i += direction) {
                // A repeated search in the same direction moves on from what it found last.
                if (direction == lastDirection && Instrs[i] == lastFound) continue;
                if (!predicates.Select((p, j) => p(Instrs[i + j])).All(m => m)) continue;
                lastFound = Instrs[i];
                lastDirection = direction;
                Next = moveType == MoveType.After ? Instrs.ElementAtOrDefault(i + predicates.Length) : Instrs[i];
                moveLabels = moveType == MoveType.AfterLabel;
                return true;
            }
            return false;
        }
        // Finds each predicate in turn, gaps allowed, with a cursor before each match.
        public bool TryFindNext(out ILCursor[] cursors, params Func<Instruction, bool>[] predicates) {
            cursors = new ILCursor[predicates.Length];
            for (int i = Index, p = 0; p < predicates.Length; i++) {
                if (i >= Instrs.Count) return false;
                if (predicates[p](Instrs[i])) cursors[p++] = new ILCursor(context) { Next = Instrs[i] };
            }
            return true;
        }
        public ILLabel MarkLabel() {
            var label = new ILLabel { Target = Next };
            context.labels.Add(label);
            return label;
        }
        // Inserts before Next; the cursor stays after what it inserted.
        public ILCursor Emit(CecilOpCode opcode, object operand = null) {
            var instr = Instruction.Create(CecilCodes.Nop);
            instr.OpCode = opcode;
            instr.Operand = operand;
            if (moveLabels) {
                foreach (var other in Instrs.Where(x => x.Operand == Next)) other.Operand = instr;
                foreach (var label in context.labels.Where(l => l.Target == Next)) label.Target = instr;
                moveLabels = false;
            }
            Instrs.Insert(Index, instr);
            return this;
        }
        public ILCursor Emit<T>(CecilOpCode opcode, string memberName) {
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            return Emit(opcode, (object)typeof(T).GetField(memberName, all) ?? typeof(T).GetMethod(memberName, all));
        }
        public ILCursor EmitDelegate<T>(T cb) where T : Delegate {
            delegates.Add(cb);
            Emit(CecilCodes.Ldc_I4, delegates.Count - 1);
            // Only delegates with two generic arguments can be emitted, taken as Func<A, R> with
            // the argument already on the stack. MonoMod's EmitDelegate takes delegates of any
            // shape, Action included.
            return Emit(CecilCodes.Call, typeof(ILCursor).GetMethod(nameof(Invoke), BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(typeof(T).GetGenericArguments()));
        }
        static R Invoke<A, R>(A arg, int index) => ((Func<A, R>)delegates[index])(arg);

        public override string ToString() => string.Join("\n", Instrs.Select(i => (i == Next ? "> " : "  ") + i.OpCode + " " + Format(i.Operand)));
        static string Format(object operand) => operand switch {
            Instruction target => "IL_" + target.GetHashCode().ToString("x"),
            MemberInfo member => member.DeclaringType?.Name + "::" + member.Name,
            _ => operand?.ToString()
        };
    }
    public static class ILPatternMatchingExt {
        public static bool MatchLdarg(this Instruction instr, int value) {
            var code = instr.OpCode.Code;
            return code >= Code.Ldarg_0 && code <= Code.Ldarg_3 ? code - Code.Ldarg_0 == value
                : (code == Code.Ldarg || code == Code.Ldarg_S) && Convert.ToInt32(instr.Operand) == value;
        }
        public static bool MatchLdcI4(this Instruction instr, out int value) {
            var code = instr.OpCode.Code;
            value = code >= Code.Ldc_I4_M1 && code <= Code.Ldc_I4_8 ? code - Code.Ldc_I4_0
                : code == Code.Ldc_I4 || code == Code.Ldc_I4_S ? Convert.ToInt32(instr.Operand) : 0;
            return code >= Code.Ldc_I4_M1 && code <= Code.Ldc_I4;
        }
        public static bool MatchLdcR4(this Instruction instr, out float value) {
            value = instr.OpCode == CecilCodes.Ldc_R4 ? (float)instr.Operand : 0f;
            return instr.OpCode == CecilCodes.Ldc_R4;
        }
        public static bool MatchLdfld<T>(this Instruction instr, string name) => Is(instr, typeof(T), name, CecilCodes.Ldfld);
        public static bool MatchLdfld(this Instruction instr, Type type, string name) => Is(instr, type, name, CecilCodes.Ldfld);
        public static bool MatchStfld<T>(this Instruction instr, string name) => Is(instr, typeof(T), name, CecilCodes.Stfld);
        public static bool MatchCall(this Instruction instr, Type type, string name) => Is(instr, type, name, CecilCodes.Call);
        public static bool MatchCallOrCallvirt<T>(this Instruction instr, string name) => MatchCallOrCallvirt(instr, typeof(T), name);
        public static bool MatchCallOrCallvirt(this Instruction instr, Type type, string name) => Is(instr, type, name, CecilCodes.Call, CecilCodes.Callvirt);
        // The member must be declared on the type named.
        static bool Is(Instruction instr, Type type, string name, params CecilOpCode[] opcodes) =>
            opcodes.Contains(instr.OpCode) && instr.Operand is MemberInfo member && member.DeclaringType == type && member.Name == name;
    }
}
namespace MonoMod.RuntimeDetour {
    // Runs the manipulator over the method's instructions and installs the result as a Harmony transpiler.
    public class ILHook : IDisposable {
        static readonly Harmony harmony = new("MonoMod.RuntimeDetour");
        static readonly Dictionary<MethodBase, ILContext.Manipulator> manipulators = new();
        static readonly Dictionary<short, CecilOpCode> cecilOpCodes = typeof(CecilCodes).GetFields().Select(f => (CecilOpCode)f.GetValue(null)).ToDictionary(o => o.Value);
        static readonly Dictionary<short, EmitOpCode> emitOpCodes = typeof(EmitCodes).GetFields().Select(f => (EmitOpCode)f.GetValue(null)).ToDictionary(o => o.Value);
        static readonly MethodInfo transpiler = typeof(ILHook).GetMethod(nameof(Transpiler), BindingFlags.NonPublic | BindingFlags.Static);
        readonly MethodBase method;

        public ILHook(MethodBase method, ILContext.Manipulator manipulator) {
            this.method = method;
            // One manipulator is kept per method, so a second ILHook or Hook on the same method
            // throws here. MonoMod lets any number of hooks stack on one method.
            manipulators.Add(method, manipulator);
            try {
                harmony.Patch(method, transpiler: new HarmonyMethod(transpiler));
            } catch {
                manipulators.Remove(method);
                throw;
            }
        }
        public void Dispose() {
            harmony.Unpatch(method, transpiler);
            manipulators.Remove(method);
        }
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> codes, ILGenerator generator, MethodBase original) {
            var input = codes.ToList();
            var instrs = input.Select(c => {
                var instr = Instruction.Create(CecilCodes.Nop);
                instr.OpCode = cecilOpCodes[c.opcode.Value];
                instr.Operand = c.operand;
                return instr;
            }).ToList();
            var targets = new Dictionary<Label, Instruction>();
            for (int i = 0; i < input.Count; i++) {
                foreach (var label in input[i].labels) targets[label] = instrs[i];
            }
            foreach (var instr in instrs) {
                instr.Operand = instr.Operand switch {
                    Label label => targets[label],
                    Label[] labels => labels.Select(l => targets[l]).ToArray(),
                    var operand => operand
                };
            }
            manipulators[original](new ILContext(instrs));

            var newLabels = new Dictionary<Instruction, Label>();
            Label LabelOf(Instruction target) => newLabels.TryGetValue(target, out var label) ? label : newLabels[target] = generator.DefineLabel();
            var output = instrs.Select(instr => {
                var opcode = emitOpCodes[instr.OpCode.Value];
                // Only labels are carried over to the new instructions, not Harmony's exception
                // block markers, and the manipulator never sees handlers. MonoMod keeps a method's
                // try and catch regions through its edits.
                return new CodeInstruction(opcode, instr.Operand switch {
                    Instruction target => LabelOf(target),
                    ILLabel label => LabelOf(label.Target),
                    Instruction[] targetList => targetList.Select(LabelOf).ToArray(),
                    int index when opcode.OperandType == System.Reflection.Emit.OperandType.InlineVar => (short)index,
                    var operand => operand
                });
            }).ToList();
            for (int i = 0; i < instrs.Count; i++) {
                if (newLabels.TryGetValue(instrs[i], out var label)) output[i].labels.Add(label);
            }
            return output;
        }
    }
    // Replaces the method's body with a call of the hook; the hook's first argument, orig, runs the original body.
    public class Hook : IDisposable {
        static readonly ModuleBuilder module = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("MonoMod.Orig"), AssemblyBuilderAccess.Run).DefineDynamicModule("MonoMod.Orig");
        static int copies;
        readonly ILHook ilHook;

        public Hook(MethodBase method, Delegate hook) {
            var invoke = hook.GetType().GetMethod("Invoke");
            var origType = invoke.GetParameters()[0].ParameterType;
            ILCursor.delegates.Add(hook);
            ILCursor.delegates.Add(Orig(method, origType));
            int index = ILCursor.delegates.Count - 2;
            var get = typeof(List<Delegate>).GetMethod("get_Item");
            var delegates = typeof(ILCursor).GetField(nameof(ILCursor.delegates), BindingFlags.NonPublic | BindingFlags.Static);
            ilHook = new ILHook(method, il => {
                il.Instrs.Clear();
                var c = new ILCursor(il);
                foreach (var (offset, type) in new[] { (0, hook.GetType()), (1, origType) }) {
                    c.Emit(CecilCodes.Ldsfld, delegates).Emit(CecilCodes.Ldc_I4, index + offset).Emit(CecilCodes.Callvirt, get).Emit(CecilCodes.Castclass, type);
                }
                for (int arg = 0; arg < invoke.GetParameters().Length - 1; arg++) c.Emit(CecilCodes.Ldarg, arg);
                c.Emit(CecilCodes.Callvirt, invoke).Emit(CecilCodes.Ret);
            });
        }
        // A static copy of the original body, made by Harmony's reverse patcher.
        static Delegate Orig(MethodBase method, Type origType) {
            var invoke = origType.GetMethod("Invoke");
            var type = module.DefineType("Orig" + copies++, TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            var stub = type.DefineMethod("Orig", MethodAttributes.Public | MethodAttributes.Static, invoke.ReturnType, invoke.GetParameters().Select(p => p.ParameterType).ToArray());
            var il = stub.GetILGenerator();
            il.Emit(EmitCodes.Ldnull);
            il.Emit(EmitCodes.Throw);
            var copy = type.CreateType().GetMethod("Orig");
            // By default, Harmony's reverse patch copies the method without its patches, so orig
            // skips any other patches on it. In MonoMod, orig runs the rest of the hook chain.
            Harmony.ReversePatch(method, new HarmonyMethod(copy));
            return copy.CreateDelegate(origType);
        }
        public void Dispose() => ilHook.Dispose();
    }
}
