namespace FenteZo.Core.Services;

/// <summary>
/// Pure helper for the voice pack file-name convention.
/// File names encode the adventure / locale / narrator / voice so the
/// picker can read them directly off disk — no manifest, no sidecar files.
///
/// Format: <c>{AdventureName}_{Language}_{Narrator}_{VoiceId}.gnv</c>
/// Sanitisation keeps letters, digits and underscores and strips everything else.
/// </summary>
public static class VoicePackFileNaming
{
    /// <summary>
    /// Make a string file-safe by stripping any character that isn't
    /// letter / digit / underscore.
    /// </summary>
    public static string Sanitise(string name)
    {
        // char.IsLetterOrDigit accepts Unicode letters, so "Café Noir!" becomes "CaféNoir". The
        // result can be empty.
        return new string(name.Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
    }

    /// <summary>
    /// Compose the deterministic file name for a (adventure, locale, narrator, voice) tuple.
    /// Language is reduced to its first segment uppercase (en-US → EN) for
    /// readability.
    /// </summary>
    public static string BuildFileName(
        string adventureName,
        string language,
        string narrator,
        string voiceId)
    {
        // Split always returns at least one element. "pt-BR" gives "PT", and "" stays "".
        var langTokenRaw = (language.Split('-').FirstOrDefault() ?? language);
        var langToken = langTokenRaw.ToUpperInvariant();
        // ParseFileName takes the last two underscore tokens, so a voiceId or narrator containing
        // '_' will not read back as written.
        return $"{Sanitise(adventureName)}_{langToken}_{Sanitise(narrator)}_{voiceId}.gnv";
    }

    /// <summary>
    /// Extract (narrator, voiceId) from a file name.
    /// Falls back to ("Default", "") when the file name doesn't
    /// follow the convention.
    /// </summary>
    public static (string narrator, string voiceId) ParseFileName(string baseNameWithoutExtension)
    {
        var tokens = baseNameWithoutExtension.Split('_');
        // "Cave_Of_Doom_EN_Bob_v1" yields ("Bob", "v1"). Any name with fewer than four tokens gets
        // the fallback.
        if (tokens.Length >= 4)
        {
            // Read from the tail so underscores in the adventure name
            // don't shift the narrator / voiceId tokens.
            var voiceId = tokens[^1];
            var narrator = tokens[^2];
            return (narrator, voiceId);
        }
        return ("Default", "");
    }
}
