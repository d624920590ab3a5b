namespace FenteZo.Core.Scripting.Handlers;

/// <summary>How a member may be written in a script: as a call, a property, or either.</summary>
internal enum MemberForm
{
    /// <summary>
    /// Either is the zero member, so an unset form accepts both call and property syntax.
    /// </summary>
    Either,
    Call,
    Property
}
