/*
 * Delegate that reads a member's value from a MemberCall as an object.
 */
namespace FenteZo.Core.Scripting.Handlers;

internal delegate object MemberRead(MemberCall c);
