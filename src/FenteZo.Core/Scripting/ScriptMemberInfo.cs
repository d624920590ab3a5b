using System;
using System.Collections.Generic;

namespace FenteZo.Core.Scripting
{
    /// <summary>One script-visible member.</summary>
    public sealed record ScriptMemberInfo(string Object, string Name, string Signature, string Summary, bool RequiresCall, bool Writable, string Insert, IReadOnlyList<string> Aliases);
}
