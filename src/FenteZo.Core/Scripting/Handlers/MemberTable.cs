using System;
using System.Collections.Generic;
using System.Linq;

namespace FenteZo.Core.Scripting.Handlers
{
    /// <summary>
    /// Everything one method of a member needs to evaluate a call to it.
    /// </summary>
    internal readonly record struct MemberCall(IScriptInterpreterContext Ctx, object Handler,
        MemberCallExpr Mem, List<string> Chain, List<ScriptNode> Args);

    /// <summary>
    /// One method of a handler's member. <see cref="Path"/> is shown in catalogs and
    /// help; aliases also register here. <see cref="Path"/> may end in <c>.*</c>,
    /// matching (and showing as) any single segment.
    /// </summary>
    internal sealed record ScriptMember(
        string Path,
        MemberForm Form,
        string Signature,
        string Summary,
        MemberRead Read,
        int MinArgs = 0,
        bool Writable = false,
        string[]? Aliases = null,
        bool NoSelector = false)
    {
        internal static ScriptMember Call(string path, string signature, string summary,
            MemberRead read, int minArgs = 0, bool writable = false, string[]? aliases = null,
            bool noSelector = false) =>
            new(path, MemberForm.Call, signature, summary, read, minArgs, writable, aliases, noSelector);

        /// <summary>
        /// Properties take no arguments, so their minimum is always zero.
        /// </summary>
        internal static ScriptMember Prop(string path, string signature, string summary,
            MemberRead read, bool writable = false, string[]? aliases = null) =>
            new(path, MemberForm.Property, signature, summary, read, 0, writable, aliases);

        // accepts the call or plain form
        internal static ScriptMember Any(string path, string signature, string summary,
            MemberRead read, bool writable = false, string[]? aliases = null, int minArgs = 0) =>
            new(path, MemberForm.Either, signature, summary, read, minArgs, writable, aliases);

        /// <summary>
        /// A read method's answer not to count as handled.
        /// </summary>
        internal static readonly object NotHandled = new();
    }

    /// <summary>
    /// A handler's member paths, kept as data: the read-only interpreter answers them
    /// from the same table it serves to help, so the two stay in step. A table's members
    /// read straight off the script, so reads name one or two segments after the object;
    /// any deeper chain reports as not handled.
    /// </summary>
    internal sealed class MemberTable
    {
        internal IReadOnlyList<ScriptMemberInfo> Info { get; }

        private readonly Dictionary<string, ScriptMember> _byPath =
            new(StringComparer.OrdinalIgnoreCase);

        internal MemberTable(string objectName, string selector, params ScriptMember[] members)
        {
            foreach (ScriptMember member in members)
            {
                // Add throws on a repeated key, and keys compare ignoring case, so two members
                // sharing a path or alias, even one differing only in case, make the constructor
                // throw.
                _byPath.Add(member.Path, member);
                foreach (string alias in member.Aliases ?? Array.Empty<string>())
                {
                    _byPath.Add(alias, member);
                }
            }
            Info = members.Select(m =>
            {
                // A wildcard path shows without its last segment, so "items.*" is listed as
                // "items".
                string path = m.Path.EndsWith(".*", StringComparison.Ordinal)
                    ? m.Path[..^2]
                    : m.Path;
                bool isCall = m.Form == MemberForm.Call;
                // Only the Call form gets parentheses; with selector "x" and path "name", a call
                // shows as "x.name()".
                string example = (m.NoSelector ? objectName : selector) + "." + path + (isCall ? "()" : "");
                return new ScriptMemberInfo(objectName, path, m.Signature, m.Summary,
                    isCall, m.Writable, example,
                    (IReadOnlyList<string>)m.Aliases ?? Array.Empty<string>());
            }).ToList();
        }

        // false when the path is unlisted, or present in the wrong form
        internal bool TryRead(IScriptInterpreterContext ctx, object? handler, MemberCallExpr mem,
            List<string> chain, List<ScriptNode> args, out object? result)
        {
            result = null;
            ScriptMember? member;
            // chain[0] is the object itself, so a two-item chain names one member segment and a
            // three-item chain names two.
            if (chain.Count == 2) _byPath.TryGetValue(chain[1], out member);
            else if (chain.Count == 3)
            {
                // An exact two-segment path wins over the wildcard, so "a.b" is looked up before
                // "a.*".
                if (!_byPath.TryGetValue(chain[1] + "." + chain[2], out member))
                    _byPath.TryGetValue(chain[1] + ".*", out member);
            }
            else return false;

            if (member == null) return false;
            // An Either member passes both form checks.
            if (member.Form == MemberForm.Call && !mem.IsCall) return false;
            if (member.Form == MemberForm.Property && mem.IsCall) return false;
            // Too few arguments reports as unhandled rather than failing.
            if (args.Count < member.MinArgs) return false;

            object res = member.Read(new MemberCall(ctx, handler!, mem, chain, args));
            // Compared by reference, so only the shared sentinel counts as unhandled; any other
            // value, null included, is returned as handled.
            if (res == ScriptMember.NotHandled) return false;
            result = res;
            return true;
        }
    }
}
