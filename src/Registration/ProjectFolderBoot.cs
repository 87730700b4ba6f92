using System;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.DependencyInjection;

using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.DataAccess.Media;
using TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;

namespace TELTATRO.VideoProducerContext.DataAccess.Registration;

/// <summary>
/// Boots the project-folder store: loads all project folders once at launch,
/// then starts the folder watch.
/// </summary>
public static class ProjectFolderBoot
{
	// LoadAll is synchronous, so Open never awaits.
	public static Task<ProjectFolderBootResult> Open(IServiceProvider provider, CancellationToken token)
	{
		ProjectFolderStore store = provider.GetRequiredService<ProjectFolderStore>();
		// LoadAll runs before the watch starts; keep this order so the store holds every folder
		// before any watched change reaches it.
		store.LoadAll();
		provider.GetRequiredService<ProjectFolderWatch>().Start();

		// The overlay watch is started only when a file-change source is registered.
		if(provider.GetService<IFileChangeSource>() is not null)
			provider.GetRequiredService<MediaOverlayWatch>().Start();

		// States() is read after loading, so the result covers every folder found, including those
		// that failed to load.
		return Task.FromResult(new ProjectFolderBootResult(store.States()));
	}
}
