using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;
using Xunit;

namespace DataAccess.Tests;

public class SmokeTests
{
    [Fact]
    public async Task Storyboard_round_trips_on_sqlite()
    {
        await using var host = new Host();
        await host.OpenDatabase();
        var saved = await host.Get<IStoryboardCommands>().Save(new Storyboard { Title = "A", Keyframes = [new Keyframe { Prompt = "x" }] });
        var read = await host.Get<IStoryboardQueries>().ByID(saved._id);
        Assert.Equal("Storyboards/SB-01", read!.BinFolder);
        Assert.Single(read.Keyframes);
    }
}
