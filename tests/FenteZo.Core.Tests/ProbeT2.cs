namespace FenteZo.Core.Tests;
public class ProbeT2
{
    [Fact]
    public async Task Probe()
    {
        var engine = Fixtures.Start(Fixtures.LoadAdventure(), out var state);
        var lines = new List<string>(engine.Initialise().OutputLines);
        foreach (var input in new[] { "take lamp", "n", "inventory", "x bob", "save" })
        {
            lines.Add("> " + input);
            lines.AddRange((await engine.ProcessTurnAsync(input)).OutputLines);
        }
        File.WriteAllLines("/tmp/t2scratch/probe.txt", lines);
    }
}
