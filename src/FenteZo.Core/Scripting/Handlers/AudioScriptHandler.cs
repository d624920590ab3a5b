/*
 * Turns Audio members in scripts into audio commands sent through the interpreter context, and
 * keeps State.PlayingSounds in step so that later IsPlaying queries answer from what the script
 * asked for. TryEvaluate hands each member to one static table of verbs. Most verbs are wrapped by
 * OnAlias, which returns NotHandled when the member lacks an Audio("alias") part and otherwise
 * resolves the alias before the action runs. Waits are not emitted as commands; they are appended
 * to Result.AudioWaitCommands to hold the response for a time or until a sound ends. Actions
 * return null, and only IsPlaying yields a value.
 */
using System;
using System.Collections.Generic;
using FenteZo.Core.Models;

namespace FenteZo.Core.Scripting.Handlers
{
    internal class AudioScriptHandler
    {
        /// <summary>
        /// Context handed to the shared static table on each lookup; the verbs themselves reach
        /// state through the call's own Ctx.
        /// </summary>
        private readonly IScriptInterpreterContext _ctx;

        internal AudioScriptHandler(IScriptInterpreterContext ctx) { _ctx = ctx; }

        // ---- shared actions ------------------------------------------------
        // Each verb acts on one Audio("alias") token.

        private static MemberRead OnAlias(Func<MemberCall, string, object> read)
            => c => c.Mem.OuterArgs.Count == 0 ? ScriptMember.NotHandled
                    : read(c, c.Ctx.ResolveAudioAlias(c.Mem.OuterArgs));

        // The volume of a play action: its only argument, or the registered one.
        private static double Volume(MemberCall c, string alias)
            => c.Mem.IsCall && c.Args.Count > 0
                ? c.Ctx.ToDouble(c.Ctx.Evaluate(c.Args[0]))
                : c.Ctx.State.GetSoundVolume(alias);

        // The record of a playing sound, or null.
        private static PlayingSound Playing(MemberCall c, string alias)
            => c.Ctx.State.PlayingSounds.TryGetValue(alias, out var s) ? s : null;

        // Hold the response until the named sound finishes.
        private static void WaitFor(MemberCall c, string alias)
            => c.Ctx.Result.AudioWaitCommands.Add(new AudioWaitCommand
            { Type = AudioWaitType.WaitForFile, Alias = alias });

        /// <summary>
        /// The table is static and shared, so this instance supplies only its context and itself,
        /// and the verb's outcome arrives in result.
        /// </summary>
        internal bool TryEvaluate(MemberCallExpr mem, List<string> chain, List<ScriptNode> args, out object result)
            => Table.TryRead(_ctx, this, mem, chain, args, out result);

        internal static readonly MemberTable Table =
            new MemberTable("Audio", "Audio(\"\")",
            ScriptMember.Prop("StopAll", "Audio.StopAll", "Stops every sound", c =>
            {
                // Stop is sent for every sound before the records are dropped; clearing the
                // dictionary makes IsPlaying false for each alias afterwards.
                c.Ctx.EmitAudio(new AudioCommand { Type = AudioCommandType.StopAll });
                c.Ctx.State.PlayingSounds.Clear();
                return null;
            }),

            // Wait takes a count of milliseconds, or an Audio("x") token.
            ScriptMember.Any("Wait", "Audio.Wait(ms) / Audio(\"alias\").Wait",
                "Holds speech for a time, or until the sound finishes", c =>
            {
                // The Audio.Wait(ms) form is a call with no alias. Only a numeric argument queues
                // a timed wait, e.g. Audio.Wait(1500) gives DelayMs 1500. A missing or non-numeric
                // argument queues nothing, yet the member still counts as handled.
                if (c.Mem.IsCall && c.Mem.OuterArgs.Count == 0)
                {
                    var a = c.Args.Count > 0 ? c.Ctx.Evaluate(c.Args[0]) : null;
                    if (a is double || a is int)
                        c.Ctx.Result.AudioWaitCommands.Add(new AudioWaitCommand
                        { Type = AudioWaitType.TimedWait, DelayMs = c.Ctx.ToInt(a) });
                    return null;
                }
                // Returns NotHandled for a call on an alias, such as Audio("x").Wait(500), and for
                // the bare property with no alias.
                if (c.Mem.IsCall || c.Mem.OuterArgs.Count == 0) return ScriptMember.NotHandled;
                // The property form Audio("x").Wait queues a wait for that sound to finish.
                WaitFor(c, c.Ctx.ResolveAudioAlias(c.Mem.OuterArgs));
                return null;
            }),

            // ---- plain actions on aliases ----
            ScriptMember.Any("Play", "Audio(\"alias\").Play / .Play(vol%)",
                "Plays once", OnAlias((c, alias) =>
            {
                // Audio("door").Play(50) plays at 50; plain .Play, or .Play() with no argument,
                // uses the volume stored in state for the alias.
                double vol = Volume(c, alias);
                c.Ctx.EmitAudio(new AudioCommand { Type = AudioCommandType.Play, Alias = alias,
                    Volume = vol, Loop = false });
                // Reports the play and its volume to the context after the command is emitted.
                c.Ctx.TrackSoundPlay(alias, vol);
                return null;
            })),

            ScriptMember.Any("PlayLoop", "Audio(\"alias\").PlayLoop / .PlayLoop(vol%)",
                "Plays on a loop", OnAlias((c, alias) =>
            {
                // Follows the same path as Play, except that Loop is true.
                double vol = Volume(c, alias);
                c.Ctx.EmitAudio(new AudioCommand { Type = AudioCommandType.Play, Alias = alias,
                    Volume = vol, Loop = true });
                c.Ctx.TrackSoundPlay(alias, vol);
                return null;
            })),

            ScriptMember.Prop("Stop", "Audio(\"alias\").Stop", "Stops at once", OnAlias((c, alias) =>
            {
                c.Ctx.EmitAudio(new AudioCommand { Type = AudioCommandType.Stop, Alias = alias });
                // The record stays in PlayingSounds with IsPlaying cleared; an alias with no
                // record just sends the command.
                var s = Playing(c, alias); if (s != null) s.IsPlaying = false;
                return null;
            })),

            ScriptMember.Prop("Pause", "Audio(\"alias\").Pause", "Pauses, keeping its place",
                OnAlias((c, alias) =>
            {
                c.Ctx.EmitAudio(new AudioCommand { Type = AudioCommandType.Pause, Alias = alias });
                // Only IsPaused changes, so the record still reads as playing, but the IsPlaying
                // member reports false while it is paused.
                var s = Playing(c, alias); if (s != null) s.IsPaused = true;
                return null;
            })),

            ScriptMember.Prop("Resume", "Audio(\"alias\").Resume", "Resumes from a pause",
                OnAlias((c, alias) =>
            {
                c.Ctx.EmitAudio(new AudioCommand { Type = AudioCommandType.Resume, Alias = alias });
                var s = Playing(c, alias); if (s != null) s.IsPaused = false;
                return null;
            })),

            ScriptMember.Call("FadeIn", "Audio(\"alias\").FadeIn(ms) / .FadeIn(vol%, ms)",
                "Fades in", OnAlias((c, alias) =>
            {
                // One argument is the fade time; two are the volume, then the time.
                double vol = c.Args.Count >= 2 ? c.Ctx.ToDouble(c.Ctx.Evaluate(c.Args[0]))
                           : c.Ctx.State.GetSoundVolume(alias);
                // With no arguments the fade lasts 1000 ms. For example, FadeIn(2000) fades over
                // 2000 ms at the stored volume, while FadeIn(80, 2000) fades to 80 over 2000 ms.
                int fade = c.Args.Count >= 2 ? c.Ctx.ToInt(c.Ctx.Evaluate(c.Args[1]))
                         : c.Args.Count == 1 ? c.Ctx.ToInt(c.Ctx.Evaluate(c.Args[0])) : 1000;
                c.Ctx.EmitAudio(new AudioCommand { Type = AudioCommandType.FadeIn, Alias = alias,
                    Volume = vol, FadeMs = fade });
                c.Ctx.TrackSoundPlay(alias, vol);
                return null;
            })),

            ScriptMember.Call("FadeOut", "Audio(\"alias\").FadeOut(ms)",
                "Fades out, then stops", OnAlias((c, alias) =>
            {
                // FadeOut() with no argument fades over 1000 ms.
                int fade = c.Args.Count > 0 ? c.Ctx.ToInt(c.Ctx.Evaluate(c.Args[0])) : 1000;
                c.Ctx.EmitAudio(new AudioCommand { Type = AudioCommandType.FadeOut, Alias = alias,
                    FadeMs = fade });
                // The record is marked stopped as soon as the command is sent, not when the fade
                // ends, so IsPlaying is already false during the fade.
                var s = Playing(c, alias); if (s != null) s.IsPlaying = false;
                return null;
            })),

            ScriptMember.Call("Volume", "Audio(\"alias\").Volume(vol%)", "Sets the volume",
                OnAlias((c, alias) =>
            {
                // Volume() with no argument re-sends the volume stored in state, through the
                // Volume helper.
                double vol = Volume(c, alias);
                c.Ctx.EmitAudio(new AudioCommand { Type = AudioCommandType.SetVolume, Alias = alias,
                    Volume = vol });
                var s = Playing(c, alias); if (s != null) s.CurrentVolume = vol;
                return null;
            })),

            ScriptMember.Call("VolumeTo", "Audio(\"alias\").VolumeTo(vol%, ms)",
                "Ramps the volume", OnAlias((c, alias) =>
            {
                // The first argument is the target volume; with no arguments it ramps to the
                // stored volume.
                double vol = Volume(c, alias);
                // VolumeTo(30) ramps to 30 over 500 ms; VolumeTo(30, 2000) takes 2000 ms.
                int rampMs = c.Args.Count > 1 ? c.Ctx.ToInt(c.Ctx.Evaluate(c.Args[1])) : 500;
                c.Ctx.EmitAudio(new AudioCommand { Type = AudioCommandType.Ramp, Alias = alias,
                    Volume = vol, FadeMs = rampMs });
                var s = Playing(c, alias); if (s != null) s.CurrentVolume = vol;
                return null;
            })),

            ScriptMember.Any("Reset", "Audio(\"alias\").Reset / .Reset(ms)",
                "Back to the registered volume", OnAlias((c, alias) =>
            {
                // Takes RegisteredVolume rather than the stored volume the other verbs fall back
                // on. Reset(800) ramps to it over 800 ms, while plain Reset sets it at once.
                double vol = c.Ctx.RegisteredVolume(alias);
                if (c.Mem.IsCall && c.Args.Count > 0)
                    c.Ctx.EmitAudio(new AudioCommand { Type = AudioCommandType.Ramp, Alias = alias,
                        Volume = vol, FadeMs = c.Ctx.ToInt(c.Ctx.Evaluate(c.Args[0])) });
                else
                    c.Ctx.EmitAudio(new AudioCommand { Type = AudioCommandType.SetVolume, Alias = alias,
                        Volume = vol });
                // CurrentVolume is updated at send time in both branches, even for a ramp that is
                // still in progress.
                var s = Playing(c, alias); if (s != null) s.CurrentVolume = vol;
                return null;
            })),

            // ---- play, and wait for it ----
            ScriptMember.Any("PlayWait", "Audio(\"alias\").PlayWait / .PlayWait(vol%)",
                "Plays and holds speech until it finishes", OnAlias((c, alias) =>
            {
                double vol = Volume(c, alias);
                // The play command is emitted before the wait is queued, giving the same steps as
                // Play followed by Audio("x").Wait.
                c.Ctx.EmitAudio(new AudioCommand { Type = AudioCommandType.Play, Alias = alias,
                    Volume = vol, Loop = false });
                c.Ctx.TrackSoundPlay(alias, vol);
                WaitFor(c, alias);
                return null;
            })),

            // ---- state ----
            ScriptMember.Prop("IsPlaying", "Audio(\"alias\").IsPlaying",
                "True if it is playing and not paused", OnAlias((c, alias) =>
            {
                var s = Playing(c, alias);
                // An alias with no record, a stopped one or a paused one gives false; the bool is
                // boxed to fit the object result.
                return (object)(s != null && s.IsPlaying && !s.IsPaused);
            })));
    }
}
