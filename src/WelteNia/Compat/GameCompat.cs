using System;
using System.Collections.Generic;
using System.Reflection;

namespace WelteNia.Compat;

/// <summary>
/// Differences between the game versions the mod runs on: which version is running, and calls to
/// methods whose name or form changed between them.
/// </summary>
internal static class GameCompat
{
    private static bool? _is048;

    /// <summary>Whether the running game is version 0.4.8 or newer.</summary>
    internal static bool Is048 => _is048 ??= AtLeast(UnityEngine.Application.version, new Version(0, 4, 8));

    private static bool AtLeast(string version, Version min)
    {
        // Versions like "0.4.8f2" or "0.4.8 beta" carry a suffix after the numbers.
        string digits = "";
        foreach (char c in version ?? "")
        {
            if (!char.IsDigit(c) && c != '.') break;
            digits += c;
        }
        return Version.TryParse(digits.Trim('.'), out Version v) && v >= min;
    }

    private static readonly HashSet<string> _reported = new();

    /// <summary>
    /// Calls the first public instance method of target named in names that takes args, and
    /// returns its result. A missing method or a call that throws gives null.
    /// </summary>
    internal static object Call(object target, string[] names, params object[] args)
    {
        if (target == null) return null;
        args ??= Array.Empty<object>();
        foreach (string name in names)
        {
            foreach (MethodInfo m in target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (m.Name != name || !Takes(m.GetParameters(), args)) continue;
                try { return m.Invoke(target, args); }
                catch (Exception e)
                {
                    Report(target, name, (e as TargetInvocationException)?.InnerException?.Message ?? e.Message);
                    return null;
                }
            }
        }
        Report(target, string.Join("/", names), "no such method for " + args.Length + " argument(s)");
        return null;
    }

    private static bool Takes(ParameterInfo[] ps, object[] args)
    {
        if (ps.Length != args.Length) return false;
        for (int i = 0; i < ps.Length; i++)
        {
            Type t = ps[i].ParameterType;
            if (args[i] == null ? t.IsValueType && Nullable.GetUnderlyingType(t) == null : !t.IsInstanceOfType(args[i]))
                return false;
        }
        return true;
    }

    // Logged once per type and method, so a save that keeps failing does not flood the log.
    private static void Report(object target, string name, string why)
    {
        if (_reported.Add(target.GetType().Name + "." + name))
            Rollin.Core.Log?.Warning($"[Compat] {target.GetType().Name}.{name} failed: {why}.");
    }
}
