using Microsoft.Extensions.DependencyInjection;
using Stubs;
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Core.Media;
using TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;
using TELTATRO.VideoProducerContext.DataAccess.Registration;

namespace DataAccess.Tests;

/// <summary>
/// The caller's part, as a test runs it: a temporary work folder, the stubs registered as the services the
/// caller hands in, then one back end's registration. DisposeAsync removes the folder.
/// </summary>
public sealed class Host : IAsyncDisposable
{
    public string Work { get; } = Directory.CreateTempSubdirectory("dataaccess-").FullName;
    public ConsoleErrorLogger Log { get; } = new();
    public MemoryProjectFolderList Folders { get; } = new();
    public DiskFileStore Store { get; }
    public ServiceProvider Provider { get; private set; } = null!;

    public Host() => Store = new DiskFileStore(Path.Combine(Work, "store"));

    /// <summary>The services the caller hands in; the change source and the frame grabber are optional.</summary>
    public ServiceCollection Services(bool watch = false, bool grabber = true)
    {
        var services = new ServiceCollection();
        services.AddSingleton<IErrorLogger>(Log);
        services.AddSingleton<IProjectFolderList>(Folders);
        services.AddSingleton<IFileQueries>(Store);
        services.AddSingleton<IFileCommands>(Store);
        services.AddSingleton<IFileLocalPaths>(Store);
        if (watch)
            services.AddSingleton<IFileChangeSource>(new DiskFileChangeSource(Store.Root));
        if (grabber)
            services.AddSingleton<IVideoFrameGrabber>(new StandInFrameGrabber());
        return services;
    }

    public string DatabasePath => Path.Combine(Work, "videoproducer.db");

    /// <summary>The SQLite back end, booted.</summary>
    public async Task<VideoProducerBootResult> OpenDatabase(bool watch = false, bool grabber = true)
    {
        Provider = Services(watch, grabber).AddVideoProducerData(DatabasePath).BuildServiceProvider();
        return await VideoProducerBoot.Open(Provider, CancellationToken.None);
    }

    /// <summary>The project-folder back end, booted over the folders listed so far.</summary>
    public async Task<ProjectFolderBootResult> OpenProjectFolders(string? dropboxInfoFile = null, bool watch = false)
    {
        Provider = Services(watch).AddVideoProducerProjectFolders(dropboxInfoFile ?? Path.Combine(Work, "no-info.json")).BuildServiceProvider();
        return await ProjectFolderBoot.Open(Provider, CancellationToken.None);
    }

    public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();

    public async ValueTask DisposeAsync()
    {
        if (Provider is not null)
            await Provider.DisposeAsync();
        try { Directory.Delete(Work, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
