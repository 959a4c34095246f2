using BepInEx.Logging;
using MonoMod.Cil;
using System.Runtime.CompilerServices;

namespace Lanrania {
    /// <summary>
    /// Errors go to the mod loader's log under this library's name.
    /// </summary>
    internal static class log {
        private static readonly ManualLogSource source = Logger.CreateLogSource("Lanrania");

        internal static void error(string message) {
            source.LogError(message);
        }

        /// <summary>
        /// For an IL pattern that wasn't found: names the calling method and what is missing, then lists the
        /// method's instructions with the cursor's place.
        /// </summary>
        internal static void LogErrorCaller(ILCursor cursor, string notFound, [CallerMemberName] string caller = "") {
            error($"{caller}: Failed to find {notFound}\n{cursor}");
        }
    }
}
