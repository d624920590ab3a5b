/*
 * Tests the speech side of the engine. VoiceManager sends a turn's speech segments to an
 * ITTSProvider, with a voice and rate for each segment; it plays and waits for audio through an
 * IAudioWaitBridge, and it stays silent when disabled. Helper classes split text into sentences,
 * find recorded clips in a pack manifest, and turn recognised speech into commands or control
 * phrases. RecordingProvider and RecordingBridge log each call they receive, so tests can compare
 * those logs with exact expected values.
 */
using FenteZo.Core.Models;
using FenteZo.Core.Parsing;
using FenteZo.Core.Services;

namespace FenteZo.Core.Tests;

public class VoiceTests
{
    /// <summary>An ITTSProvider that writes down what it is asked to say.</summary>
    private sealed class RecordingProvider : ITTSProvider
    {
        /// <summary>
        /// Each SpeakAsync call adds its text, voice id and delivery rate, in call order.
        /// </summary>
        public List<(string Text, string VoiceId, float Rate)> Spoken { get; } = new();
        public string ProviderName => "Test";
        public bool IsAvailable => true;
        public bool IsSpeaking => false;
        public bool IsPaused => false;
        public Task<List<AvailableVoice>> GetVoicesAsync() => Task.FromResult(new List<AvailableVoice>());
        /// <summary>
        /// A profile with no mapping for this provider resolves to "default-" plus its name, which
        /// is how the cook's line ends up with "default-cook".
        /// </summary>
        public Task<string?> ResolveVoiceIdAsync(VoiceProfile profile) => Task.FromResult<string?>("default-" + profile.Name);
        public Task SpeakAsync(string text, string voiceId, DeliverySettings delivery, CancellationToken ct = default)
        {
            Spoken.Add((text, voiceId, delivery.Rate));
            return Task.CompletedTask;
        }
        public Task PauseAsync() => Task.CompletedTask;
        public Task ResumeAsync() => Task.CompletedTask;
        public Task StopAsync() => Task.CompletedTask;
    }

    [Fact]
    public async Task TurnOutputIsSpokenSegmentBySegmentInItsVoices()
    {
        var adventure = Fixtures.LoadAdventure();
        // The response mixes a quoted line in the cook's voice, narration, and caption text inside
        // <s> tags that must not be spoken.
        adventure.NPCs[0].Topics[0].Response = "<VOICE:cook>\"Rain again tomorrow.\"</VOICE> Bob smiles.<s> [Bob]</s>";
        // The narrator maps the "Test" provider straight to "n-voice"; the cook has no mapping and
        // a rate of "1.5".
        adventure.VoiceProfiles["narrator"] = new VoiceProfile { Name = "narrator", ProviderMapping = { ["Test"] = "n-voice" } };
        adventure.VoiceProfiles["cook"] = new VoiceProfile { Name = "cook", Rate = "1.5" };
        var engine = Fixtures.Start(adventure, out _);
        engine.Initialise();
        await engine.ProcessTurnAsync("north");
        var result = await engine.ProcessTurnAsync("ask bob about weather");

        var provider = new RecordingProvider();
        var voices = new VoiceManager(provider, adventure.VoiceProfiles);
        await voices.SetNarratorAsync(null, adventure.VoiceProfiles["narrator"]);
        await voices.SpeakAsync(result.SpeechSegments);

        // The cook's line is spoken first at rate 1.5, then the narration in the narrator's voice
        // at the normal rate of 1.0.
        Assert.Equal(("\"Rain again tomorrow.\"", "default-cook", 1.5f), provider.Spoken[0]);
        Assert.Equal(("Bob smiles.", "n-voice", 1.0f), provider.Spoken[1]);
        Assert.DoesNotContain(provider.Spoken, s => s.Text.Contains("[Bob]"));
    }

    [Fact]
    public async Task DisabledVoiceSpeaksNothing()
    {
        var provider = new RecordingProvider();
        // With IsEnabled false, SpeakAsync must reach no provider call at all.
        var voices = new VoiceManager(provider, new()) { IsEnabled = false };
        await voices.SpeakAsync(OutputProcessor.Parse("Hello."));
        Assert.Empty(provider.Spoken);
    }

    /// <summary>An IAudioWaitBridge that writes down the sounds it is asked to play and wait for.</summary>
    private sealed class RecordingBridge : IAudioWaitBridge
    {
        /// <summary>
        /// Each play-and-wait request adds its file, alias and volume.
        /// </summary>
        public List<(string File, string Alias, int? Volume)> Played { get; } = new();
        public Task WaitForAliasAsync(string alias, CancellationToken ct) => Task.CompletedTask;
        public Task PlayFileAndWaitAsync(string file, string alias, int? volume, CancellationToken ct)
        {
            Played.Add((file, alias, volume));
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task PlayAndWaitTagReachesTheBridgeBeforeTheSpeechAfterIt()
    {
        var provider = new RecordingProvider();
        var bridge = new RecordingBridge();
        var voices = new VoiceManager(provider, new(), bridge);
        await voices.SpeakAsync(OutputProcessor.Parse("The door opens. <AUDIO_PLAYWAIT:creak,40> It is dark."));

        // The tag names only "creak", so the same value is used as both file and alias, and the
        // volume 40 is passed through.
        Assert.Equal(("creak", "creak", (int?)40), Assert.Single(bridge.Played));
        Assert.Equal(new[] { "The door opens.", "It is dark." }, provider.Spoken.Select(s => s.Text));
    }

    [Fact]
    public void SentenceSplitterKeepsTitlesAndDropsCaptions()
    {
        // "Mr." does not end a sentence, the caption inside <S> tags is dropped, and the closing
        // quote after "Hello!" ends a sentence.
        Assert.Equal(new[] { "Mr. Smith waves.", "\"Hello!\"", "he says" },
            SpeechSentenceSplitter.Split("Mr. Smith waves. <S>[door creaks]</S> \"Hello!\" he says"));
    }

    [Fact]
    public void ClipResolverFindsARecordedLineInsideItsPack()
    {
        var pack = Fixtures.TempFolder();
        Directory.CreateDirectory(Path.Combine(pack, "clips"));
        File.WriteAllText(Path.Combine(pack, "clips", "hello.wav"), "x");
        var resolver = new VoiceClipResolver();
        // The first entry's voice and text differ from the lookup below only in case, markup and
        // spacing. The second names a file that does not exist, and the third a path that climbs
        // out of the pack, so both lookups return null even though all three entries are counted.
        resolver.LoadManifest("""
            { "Entries": [
                { "CleanText": "Hello,  World.", "Voice": "Narrator", "AudioFilePath": "hello.wav" },
                { "CleanText": "Goodbye.", "Voice": "narrator", "AudioFilePath": "gone.wav" },
                { "CleanText": "Escape.", "Voice": "narrator", "AudioFilePath": "../../secret.wav" } ] }
            """, pack);

        Assert.Equal(3, resolver.ClipCount);
        Assert.Equal(Path.Combine(pack, "clips", "hello.wav"), resolver.FindClip("<B>hello, world.</B>", "NARRATOR"));
        Assert.Null(resolver.FindClip("Goodbye.", "narrator"));
        Assert.Null(resolver.FindClip("Escape.", "narrator"));
        // The text is split into sentences, so each one can be looked up as a separate clip.
        Assert.Equal(new[] { "Hello, world.", "Who goes there?" }, resolver.SplitForPartialClips("Hello, world. Who goes there?", "narrator"));
    }

    [Fact]
    public async Task SpokenPhraseBecomesACommand()
    {
        // The Designer's path: the recogniser's text is tidied, then sent as typed.
        string command = SpeechInputProcessor.ApplyPostProcessing("Uh go fourth");
        // The lead-in "Uh" is dropped and "fourth" becomes "north".
        Assert.Equal("go north", command);
        var engine = Fixtures.Start(Fixtures.LoadAdventure(), out var state);
        engine.Initialise();
        await engine.ProcessTurnAsync(command);
        Assert.Equal(2, state.Player.CurrentLocationId);

        // The engine's own voice path cleans lead-ins and punctuation.
        await engine.ProcessTurnAsync(new PlayerInput("Could you go north, please.", InputSource.Voice));
        // Voice input is cleaned of "Could you", the comma and "please", so the move goes from
        // location 2 to 3.
        Assert.Equal(3, state.Player.CurrentLocationId);
        // The spoken question is read as a request for the exits, and the answer is a single line.
        var exits = await engine.ProcessTurnAsync(new PlayerInput("Where can I go?", InputSource.Voice));
        Assert.Equal("Exits: south.", Assert.Single(exits.OutputLines));
    }

    [Fact]
    public void ControlPhrasesAreToldApartFromCommands()
    {
        var stop = SpeechInputProcessor.NormalisePhrases(new[] { " Stop listening ", "" });
        var yes = SpeechInputProcessor.NormalisePhrases(new[] { "yes" });
        // Case and trailing punctuation are ignored when matching control phrases, but "yes take
        // it" is more than the phrase, so it counts as a command.
        Assert.Equal(SpeechControlPhrase.Stop, SpeechInputProcessor.ClassifyControlPhrase("Stop listening.", stop, yes, Array.Empty<string>()));
        Assert.Equal(SpeechControlPhrase.Accept, SpeechInputProcessor.ClassifyControlPhrase("YES!", stop, yes, Array.Empty<string>()));
        Assert.Equal(SpeechControlPhrase.None, SpeechInputProcessor.ClassifyControlPhrase("yes take it", stop, yes, Array.Empty<string>()));
    }

    [Fact]
    public void NormaliserDropsLeadInsAndOffersNumberForms()
    {
        var vocab = VoiceVocabulary.Load("en-GB");
        // Clean removes the "Please," lead-in and the final full stop but keeps the number as a
        // word; Variants puts the input first and adds a form with digits.
        Assert.Equal("take key number two", VoiceInputNormaliser.Clean("Please, take key number two.", vocab));
        var variants = VoiceInputNormaliser.Variants("take key two", vocab);
        Assert.Equal("take key two", variants[0]);
        Assert.Contains("take key 2", variants);
        Assert.True(VoiceInputNormaliser.IsYes("Yeah.", vocab));
    }

    [Fact]
    public void ProfileRateReadsTheSameUnderACommaDecimalCulture()
    {
        // The invariant culture is copied with a comma decimal separator, so "1.5" would be
        // misread if the rate were parsed with the current culture; the finally block restores the
        // culture for later tests.
        var comma = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.InvariantCulture.Clone();
        comma.NumberFormat.NumberDecimalSeparator = ",";
        comma.NumberFormat.NumberGroupSeparator = ".";
        var before = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = comma;
        try
        {
            Assert.Equal(1.5f, DeliverySettings.FromProfile(new VoiceProfile { Rate = "1.5" }).Rate);
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = before;
        }
    }
}
