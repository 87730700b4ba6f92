using TELTATRO.Agents.Drivers.Context;
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;
using TELTATRO.VideoProducerContext.Core.Media;
using TELTATRO.VideoProducerContext.DataAccess.Agents;
using TELTATRO.VideoProducerContext.DataAccess.Media;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace TELTATRO.VideoProducerContext.DataAccess.Registration
{
    /// <summary>
    /// Registers the local-file services for the video producer. Each one is a singleton, so one
    /// instance per provider is shared by every caller.
    /// </summary>
    public static class VideoProducerLocalFilesRegistration
    {
        /// <summary>
        /// Frame grabber, local paths and presentation queries are resolved with GetService and may
        /// be null. Every other dependency uses GetRequiredService and throws at first resolve when
        /// it is missing. The watcher is registered as its concrete type, so callers resolve
        /// MediaOverlayWatch itself.
        /// </summary>
        public static IServiceCollection AddVideoProducerLocalFiles(this IServiceCollection services)
        {
            // The prompt file writer: writes prompt files into the storyboard's bin through the file store.
            services.AddSingleton<IPromptFileWriter>(provider => new PromptFileWriter(
                provider.GetRequiredService<IStoryboardQueries>(),
                provider.GetRequiredService<IFileQueries>(),
                provider.GetRequiredService<IFileCommands>(),
                provider.GetRequiredService<IErrorLogger>()));

            // A LOCAL first-frame extract that writes the one deterministic
            // `<video>.first-frame.png` under the video's bin. With the frame grabber or the
            // local paths absent, the writer is constructed but reports NOT AVAILABLE
            // (it never fakes an extract).
            services.AddSingleton<IFirstFrameImageWriter>(provider => new FirstFrameImageWriter(
                provider.GetService<IVideoFrameGrabber>(),
                provider.GetService<IFileLocalPaths>(),
                provider.GetRequiredService<IFileQueries>(),
                provider.GetRequiredService<IFileCommands>()));

            // The LOCAL reconciler: walks a bin on disk and syncs media_versions (store-owned).
            services.AddSingleton<IMediaOverlayReconciler>(provider => new MediaOverlayReconciler(
                provider.GetRequiredService<IFileQueries>(),
                provider.GetRequiredService<IMediaOverlayApply>(),
                provider.GetRequiredService<IErrorLogger>()));

            // The LOCAL watcher: pushes change events into the reconciler.
            services.AddSingleton(provider => new MediaOverlayWatch(
                provider.GetRequiredService<IFileChangeSource>(),
                provider.GetRequiredService<IMediaOverlayReconciler>(),
                provider.GetRequiredService<IStoryboardQueries>(),
                provider.GetService<IPresentationQueries>(),
                provider.GetRequiredService<IErrorLogger>()));

            // The bridge's owner-context provider (runtime agents, bridge side).
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IAgentOwnerContextSource, StoryboardContextSource>());

            // Returns the same collection so registrations can chain.
            return services;
        }
    }
}
