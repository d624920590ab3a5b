using System.Collections.Generic;

namespace FenteZo.Core.Parsing;

/// <summary>
/// What the player tried to say, and with what certainty - whatever produced it.
///
/// Alternatives and Confidences are how a transcriber hands the game a ranked set of
/// readings the way a speech engine does ("go sluthor", "go slowther", "go slather"),
/// with Confidences[i] saying how much the transcriber trusts Alternatives[i], 0-1.
/// A transcriber that guesses once simply gives no alternatives.
///
/// Source tells typed input from input that arrived another way.
/// </summary>
public sealed record PlayerInput(
    string Text,
    InputSource Source = InputSource.Typed,
    IReadOnlyList<string>? Alternatives = null,
    IReadOnlyList<float>? Confidences = null);
