// Stand-in for KydlCore's test support (KydlCore.Common): the [TestHook] mark that a test harness
// finds hooks by, the runner of a mod's in-game tests, and the test arena. Own code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace KydlCore.Common
{
    /// <summary>Marks a static method a test harness may call by this name in the running game.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TestHookAttribute : Attribute
    {
        public string Name { get; }
        public TestHookAttribute(string name) { Name = name; }
    }

    public static class TestLabSupport
    {
        /// <summary>
        /// Runs the in-game tests of that type: its static methods (public or not) without
        /// parameters that return void, bool or string; when some of them carry [TestHook], only
        /// those. A test fails when it throws, returns false, or returns text starting with
        /// "FAIL". Returns one line: "N/M passed", then each failed test and why. With logEach,
        /// every result is also written to the log.
        /// </summary>
        public static string RunInGameTests(Type type, bool logEach)
        {
            var tests = type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(m => !m.IsSpecialName && m.GetParameters().Length == 0 && !m.IsGenericMethodDefinition
                    && !m.IsDefined(typeof(CompilerGeneratedAttribute))
                    && (m.ReturnType == typeof(void) || m.ReturnType == typeof(bool) || m.ReturnType == typeof(string)))
                .OrderBy(m => m.MetadataToken).ToList();
            if (tests.Any(m => m.IsDefined(typeof(TestHookAttribute))))
                tests = tests.Where(m => m.IsDefined(typeof(TestHookAttribute))).ToList();
            var failed = new List<string>();
            foreach (MethodInfo test in tests)
            {
                string why = null;
                try
                {
                    object result = test.Invoke(null, null);
                    if (result is bool ok && !ok)
                        why = "returned false";
                    else if (result is string text && text.TrimStart().StartsWith("FAIL", StringComparison.OrdinalIgnoreCase))
                        why = text.Trim();
                }
                catch (TargetInvocationException ex)
                {
                    why = ex.InnerException.GetType().Name + ": " + ex.InnerException.Message;
                }
                if (why != null)
                    failed.Add(test.Name + " (" + why.Replace('\r', ' ').Replace('\n', ' ') + ")");
                if (logEach)
                {
                    if (why == null) ModLog.Info("[TestLab] PASS " + type.Name + "." + test.Name);
                    else ModLog.Warn("[TestLab] FAIL " + type.Name + "." + test.Name + ": " + why);
                }
            }
            string line = (tests.Count - failed.Count) + "/" + tests.Count + " passed";
            if (tests.Count == 0)
                line += " (no tests in " + type.FullName + ")";
            if (failed.Count > 0)
                line += "; failed: " + string.Join("; ", failed);
            return line;
        }
    }

    public static class TestArena
    {
        /// <summary>The arena: open flat ground away from the spawn point, nothing built near it.</summary>
        static readonly Vector3 Spot = new Vector3(100f, 0f, 100f);

        /// <summary>Moves the local player to the arena, facing north, and says where.</summary>
        public static string MovePlayer()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return "no local player";
            player.transform.position = Spot;
            player.transform.rotation = Quaternion.identity;
            return string.Format(CultureInfo.InvariantCulture, "moved {0} to the arena at ({1:0.0}, {2:0.0}, {3:0.0})",
                player.GetPlayerName(), Spot.x, Spot.y, Spot.z);
        }
    }
}
