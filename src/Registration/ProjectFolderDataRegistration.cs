/*
 * Wires the project-folder datastore into dependency injection: one ProjectFolderStore singleton,
 * built from the folder list, the Dropbox roots read from an info file, a time provider and the
 * error logger, backs every query and command service registered here. Every registration is a
 * factory delegate, so nothing is built or read until first resolved; ProjectFolderBoot then calls
 * LoadAll on the store and starts the watch. The local-files and presentation-context
 * registrations are chained on last and their result is returned.
 */
using System;

using TELTATRO.Common.Logging;
using TELTATRO.Data.Core;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;
using TELTATRO.VideoProducerContext.Core.Media;
using TELTATRO.VideoProducerContext.DataAccess.Domain.MediaItems;
using TELTATRO.VideoProducerContext.DataAccess.Domain.Presentations;
using TELTATRO.VideoProducerContext.DataAccess.Domain.Storyboards;
using TELTATRO.VideoProducerContext.DataAccess.Media;
using TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace TELTATRO.VideoProducerContext.DataAccess.Registration;

public static class ProjectFolderDataRegistration
{
	/// <summary>
	/// Registers the project-folder datastore: the store and watch services plus
	/// the storyboard, presentation, media item and project folder interfaces
	/// realised over it.
	/// </summary>
	public static IServiceCollection AddVideoProducerProjectFolders(this IServiceCollection services, string dropboxInfoFile)
	{
		// TryAdd keeps any TimeProvider registered before this call, so the system clock is only
		// the fallback; the store and the picture stamping decorator both take it.
		services.TryAddSingleton(TimeProvider.System);

		// The info file path is captured now but only read when DropboxRoots is first resolved,
		// which happens when the store is built.
		services.AddSingleton(provider => DropboxRoots.FromInfoFile(dropboxInfoFile, provider.GetRequiredService<IErrorLogger>()));
		services.AddSingleton(provider => new ProjectFolderStore(
			provider.GetRequiredService<IProjectFolderList>(),
			provider.GetRequiredService<DropboxRoots>(),
			provider.GetRequiredService<TimeProvider>(),
			provider.GetRequiredService<IErrorLogger>()));
		// The watch receives the same store instance that the queries and commands below use.
		services.AddSingleton(provider => new ProjectFolderWatch(
			provider.GetRequiredService<ProjectFolderStore>(),
			provider.GetRequiredService<IErrorLogger>()));

		services.AddSingleton<IStoryboardQueries>(provider => new ProjectFolderStoryboardQueries(provider.GetRequiredService<ProjectFolderStore>()));
		// TryAdd lets a caller register its own picture change source beforehand; otherwise the
		// screen source is used.
		services.TryAddSingleton<IPictureChangeSource>(PictureChangeSource.Screen);
		// Storyboard commands are layered: the inner store-backed commands are wrapped by a
		// picture stamping decorator that also uses the storyboard queries, the picture change
		// source and the clock.
		services.AddSingleton<IStoryboardCommands>(provider => new PictureStampingStoryboardCommands(
			new ProjectFolderStoryboardCommands(provider.GetRequiredService<ProjectFolderStore>()),
			provider.GetRequiredService<IStoryboardQueries>(),
			provider.GetRequiredService<IPictureChangeSource>(),
			provider.GetRequiredService<TimeProvider>()));

		services.AddSingleton<IPresentationQueries>(provider => new ProjectFolderPresentationQueries(provider.GetRequiredService<ProjectFolderStore>()));
		// Registered once as the concrete type and then exposed through both interfaces, so
		// commands and change notifications come from one instance instead of two separate
		// singletons.
		services.AddSingleton(provider => new ProjectFolderPresentationCommands(provider.GetRequiredService<ProjectFolderStore>()));
		services.AddSingleton<IPresentationCommands>(provider => provider.GetRequiredService<ProjectFolderPresentationCommands>());
		services.AddSingleton<IPresentationChanges>(provider => provider.GetRequiredService<ProjectFolderPresentationCommands>());

		services.AddSingleton<IMediaItemQueries>(provider => new ProjectFolderMediaItemQueries(provider.GetRequiredService<ProjectFolderStore>()));
		// One concrete instance serves all four media item command interfaces below; a separate
		// new call for each would create four distinct objects.
		services.AddSingleton(provider => new ProjectFolderMediaItemCommands(provider.GetRequiredService<ProjectFolderStore>()));
		services.AddSingleton<IMediaItemCommands>(provider => provider.GetRequiredService<ProjectFolderMediaItemCommands>());
		services.AddSingleton<IMediaItemFileStateCommands>(provider => provider.GetRequiredService<ProjectFolderMediaItemCommands>());
		services.AddSingleton<IMediaTakeCommands>(provider => provider.GetRequiredService<ProjectFolderMediaItemCommands>());
		services.AddSingleton<IMediaStyleStampCommands>(provider => provider.GetRequiredService<ProjectFolderMediaItemCommands>());

		services.AddSingleton<IProjectFolderQueries>(provider => new ProjectFolderQueries(provider.GetRequiredService<ProjectFolderStore>()));
		services.AddSingleton<IProjectFolderCommands>(provider => new ProjectFolderCommands(provider.GetRequiredService<ProjectFolderStore>()));
		services.AddSingleton<IProjectFileProblemQueries>(provider => new ProjectFolderProblemQueries(provider.GetRequiredService<ProjectFolderStore>()));
		services.AddSingleton<IProjectFileRepairCommands>(provider => new ProjectFolderRepairCommands(
			provider.GetRequiredService<ProjectFolderStore>(),
			provider.GetRequiredService<IErrorLogger>()));

		// The overlay applier works through the media item interfaces rather than the store, and
		// takes ProjectFolderPaths.IsRecordPath as its path predicate.
		services.AddSingleton<IMediaOverlayApply>(provider => new StoreMediaOverlayApply(
			provider.GetRequiredService<IMediaItemQueries>(),
			provider.GetRequiredService<IMediaItemCommands>(),
			provider.GetRequiredService<IErrorLogger>(),
			ProjectFolderPaths.IsRecordPath));

		// Local-file access and the presentation context, layered on top.
		return services.AddVideoProducerLocalFiles().AddVideoProducerPresentationContext();
	}
}
