using FenteZo.Core.Services;
using FenteZo.Core.Scripting;
namespace FenteZo.Core.Tests;
public class ProbeT2
{
    [Fact]
    public void Probe()
    {
        var a = Fixtures.LoadAdventure();
        a.GlobalEvents["OnTurn"] = "OutputText(undefinedThing)\ncall \"Nowhere\"\nItem(\"spoon\").Take()";
        a.GlobalEvents["OnLocationEnter"] = "OutputText(\"You step in.\")";
        var r = new AdventureVerifier(a, a.LanguageProfile, null, false).Verify();
        var lines = r.Issues.Select(i => $"{i.Severity} L{(int)i.Level} {i.OwnerType} '{i.OwnerName}' {i.TriggerName} line {i.Line}: {i.Message}").ToList();
        var lib = ScriptLibraryParser.Parse("library: L\nformat: 1\n\nprocedure P\n  OutputText(\"a\")\n  if then\n  endif\nendscript\n", "L.gnl").Library!;
        lines.Add("-----");
        lines.AddRange(AdventureVerifier.VerifyLibrary(a, lib).Select(i => $"{i.Severity} L{(int)i.Level} {i.OwnerType} '{i.OwnerName}' {i.TriggerName} line {i.Line}: {i.Message}"));
        lines.AddRange(AdventureVerifier.VerifyLibraryStandalone(lib).Select(i => $"{i.Severity} L{(int)i.Level} {i.OwnerType} '{i.OwnerName}' {i.TriggerName} line {i.Line}: {i.Message}"));
        File.WriteAllLines("/tmp/t2scratch/probe.txt", lines);
    }
}
