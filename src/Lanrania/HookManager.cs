using BepInEx.Configuration;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Lanrania {
    /// <summary>
    /// Makes and keeps the MonoMod hooks. A method that can't be found, or a hook that fails, is logged and
    /// skipped, so the caller goes on to its next patch.
    /// </summary>
    internal static class HookManager {
        private const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        private static readonly List<IDisposable> hooks = new List<IDisposable>();

        internal static void Hook(MethodInfo method, ILContext.Manipulator manipulator) => Add(method, () => new ILHook(method, manipulator));
        internal static void Hook(MethodInfo method, Delegate hook) => Add(method, () => new MonoMod.RuntimeDetour.Hook(method, hook));
        internal static void Hook(Type type, string name, ILContext.Manipulator manipulator) => Hook(Find(type, name), manipulator);
        internal static void Hook(Type type, string name, Delegate hook) => Hook(Find(type, name), hook);

        /// <summary>
        /// Holds the hook while predicate is true for the entry's value, applying or undoing it on every change.
        /// </summary>
        internal static void HookConfig<T>(ConfigEntry<T> entry, Func<T, bool> predicate, Type type, string name, Delegate hook) {
            var method = Find(type, name);
            IDisposable current = null;
            void Update() {
                if (predicate(entry.Value) == (current != null)) return;
                if (current == null) {
                    current = Add(method, () => new MonoMod.RuntimeDetour.Hook(method, hook));
                } else {
                    hooks.Remove(current);
                    current.Dispose();
                    current = null;
                }
            }
            entry.SettingChanged += (sender, args) => Update();
            Update();
        }

        private static MethodInfo Find(Type type, string name) {
            var method = type.GetMethod(name, all);
            if (method == null) log.error("Failed to find " + type + "." + name);
            return method;
        }

        private static IDisposable Add(MethodInfo method, Func<IDisposable> make) {
            if (method == null) return null;
            try {
                var hook = make();
                hooks.Add(hook);
                return hook;
            } catch (Exception e) {
                log.error("Failed to hook " + method.DeclaringType + "." + method.Name + "\n" + e);
                return null;
            }
        }
    }
}
