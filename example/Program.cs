// The caller's part: hand the library the services it needs (the stand-ins in stubs/), register it, boot it
// and use it through its interfaces - first over SQLite, then over project folders.
using Microsoft.Extensions.DependencyInjection;
using Stubs;
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;
using TELTATRO.VideoProducerContext.Core.Media;
using TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;
using TELTATRO.VideoProducerContext.DataAccess.Registration;

// The first argument names a reusable working folder; without one, a fresh temp folder is named
// with a GUID in "N" format (32 hex digits, no hyphens). GetFullPath makes every path combined
// from it absolute.
string work = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), $"videoproducer-{Guid.NewGuid():N}"));
// CreateDirectory does nothing when the folder exists, so a second run over the same folder
// proceeds and reopens what the first run left.
Directory.CreateDirectory(work);
Console.WriteLine($"Working folder: {work}");

// The logger, folder list, store and change source are built once and registered into both
// providers, so both back ends share one store and one log.
var logger = new ConsoleErrorLogger();
var folderList = new MemoryProjectFolderList();
var store = new DiskFileStore(Path.Combine(work, "store"));
// The change source watches the store's root and is disposed at the end of the program, after both
// providers' blocks have ended.
using var changes = new DiskFileChangeSource(store.Root);

// What the caller hands in, the same for both back ends.
ServiceCollection CallerServices()
{
    // A new collection on each call keeps one back end's registrations from piling onto the
    // other's.
    var services = new ServiceCollection();
    // An instance handed to AddSingleton is not disposed by the provider, which is why the change
    // source has its own using.
    services.AddSingleton<IErrorLogger>(logger);
    services.AddSingleton<IProjectFolderList>(folderList);
    // One store instance stands behind three interfaces.
    services.AddSingleton<IFileQueries>(store);
    services.AddSingleton<IFileCommands>(store);
    services.AddSingleton<IFileLocalPaths>(store);
    services.AddSingleton<IFileChangeSource>(changes);
    services.AddSingleton<IVideoFrameGrabber>(new StandInFrameGrabber());
    return services;
}

// The SQLite back end.
await using (var provider = CallerServices().AddVideoProducerData(Path.Combine(work, "videoproducer.db")).BuildServiceProvider())
{
    var boot = await VideoProducerBoot.Open(provider, CancellationToken.None);
    // Either boot value may be null and is then printed as a placeholder.
    Console.WriteLine($"SQLite boot: banner {boot.DatabaseBanner ?? "(none)"}; clip prompts {boot.ClipPromptTraceLine ?? "(none moved)"}");

    // The returned objects, not the ones passed in, supply the IDs read back below.
    var presentation = await provider.GetRequiredService<IPresentationCommands>().Save(
        new Presentation { Prospect = "Acme Bakery", Purpose = "Launch the spring menu", Audience = "Café owners" });
    // The first card sets 4 seconds, and the second keeps the Keyframe default of 5. Neither card
    // sets a Title.
    var storyboard = await provider.GetRequiredService<IStoryboardCommands>().Save(new Storyboard
    {
        Title = "Spring menu",
        Keyframes =
        [
            new Keyframe { Prompt = "Morning light over a bakery counter", DurationSeconds = 4 },
            new Keyframe { Prompt = "Close-up of a lemon tart being sliced", Narration = "Fresh every morning." },
        ],
    });

    // The null-forgiving operators below assume both reads find what was just saved.
    var presentationRead = await provider.GetRequiredService<IPresentationQueries>().ByID(presentation._id);
    var storyboardRead = await provider.GetRequiredService<IStoryboardQueries>().ByID(storyboard._id);
    // FolderName and Steps are not set by this caller, so the read-back shows whatever the back
    // end stored for them.
    Console.WriteLine($"Presentation {presentationRead!.FriendlyID}: {presentationRead.Prospect}, folder {presentationRead.FolderName}, {presentationRead.Steps.Count} steps");
    Console.WriteLine($"Storyboard {storyboardRead!.FriendlyID}: {storyboardRead.Title}, bin {storyboardRead.BinFolder}, {storyboardRead.Keyframes.Count} cards");
    foreach (var card in storyboardRead.Keyframes)
        Console.WriteLine($"  card {card.Sequence}: {card.Prompt} ({card.DurationSeconds} s; title {card.Title ?? "not set"})");
}

// The project-folder back end; a Dropbox info file that is not there gives no Dropbox roots.
await using (var provider = CallerServices().AddVideoProducerProjectFolders(Path.Combine(work, "dropbox-info.json")).BuildServiceProvider())
{
    var boot = await ProjectFolderBoot.Open(provider, CancellationToken.None);
    Console.WriteLine($"Project folders boot: {boot.TraceLine}");

    string demo = Path.Combine(work, "projects", "demo");
    var presentations = provider.GetRequiredService<IPresentationQueries>();
    var folders = provider.GetRequiredService<IProjectFolderCommands>();
    // A second run over the same working folder opens the demo folder the first run created.
    var presentation = File.Exists(Path.Combine(demo, ProjectFolderPaths.PresentationFileName))
        ? (await presentations.ByID((await folders.Open(demo)).PresentationID!.Value))!
        : await folders.Create(new Presentation { Prospect = "Demo Films", Purpose = "Show the project-folder store" }, demo);

    // A new storyboard lands in the presentation whose bin it names.
    string bin = PresentationBins.Folder(presentation.FolderName);
    // An existing storyboard for the bin is reused, so on each rerun the two cards below are added
    // to the ones already there and the card count grows by two.
    var storyboard = await provider.GetRequiredService<IStoryboardQueries>().ByBinFolder(bin) ?? new Storyboard { Title = "Demo cut", BinFolder = bin };
    storyboard.Keyframes.Add(new Keyframe { Prompt = "A drone shot over the harbour at dawn" });
    storyboard.Keyframes.Add(new Keyframe { Prompt = "The crew unloads the catch", Why = "Shows the people behind the product" });
    // The saved result replaces the local one so its _id is the one read back.
    storyboard = await provider.GetRequiredService<IStoryboardCommands>().Save(storyboard);

    var read = await provider.GetRequiredService<IStoryboardQueries>().ByID(storyboard._id);
    Console.WriteLine($"Presentation {presentation.FriendlyID} in {demo}: folder name {presentation.FolderName}");
    Console.WriteLine($"Storyboard {read!.FriendlyID}: {read.Title}, bin {read.BinFolder}, {read.Keyframes.Count} cards");
    foreach (var card in read.Keyframes)
        Console.WriteLine($"  card {card.Sequence}: {card.Prompt} (title {card.Title ?? "not set"})");
    var states = await provider.GetRequiredService<IProjectFolderQueries>().All();
    // The folder states are wrapped in a boot result only to reuse its TraceLine.
    Console.WriteLine($"Project folders now: {new ProjectFolderBootResult(states).TraceLine}");
}

// The count is taken after both providers are gone, covering whatever either back end logged.
Console.WriteLine($"Done; {logger.Lines.Count} log line(s).");
