/*
 * Wires the data access layer into a service collection, with one SQLite database instance shared
 * by every query and command registered here. Each service is built lazily by a factory on its
 * first resolve, and most are singletons, so one instance lives for the whole container. Several
 * interfaces resolve to one concrete commands object, so all of them act on the same state. After
 * the database services, the method chains the local-file and presentation-context registrations
 * and returns the same collection for further chaining.
 */
using TELTATRO.Agents.Drivers.Context;
using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;
using TELTATRO.VideoProducerContext.Core.Media;
using TELTATRO.VideoProducerContext.DataAccess.Agents;
using TELTATRO.VideoProducerContext.DataAccess.Domain.MediaItems;
using TELTATRO.VideoProducerContext.DataAccess.Domain.Presentations;
using TELTATRO.VideoProducerContext.DataAccess.Domain.Storyboards;
using TELTATRO.VideoProducerContext.DataAccess.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace TELTATRO.VideoProducerContext.DataAccess.Registration;

/// <summary>
///   Registers the data access layer for the application:
///
///   - the SQLite database
///   - the read and write use cases behind the presentation
///   - the source of the presentation context for agents ( <see cref="IAgentOwnerContextSource"/> )
///   - the local files
/// </summary>
public static class VideoProducerDataRegistration
{
    public static IServiceCollection AddVideoProducerData( this IServiceCollection services, string databasePath )
    {
        // Throws on null, empty or whitespace before anything is added, so a bad path leaves the
        // collection untouched.
        ArgumentException.ThrowIfNullOrWhiteSpace( databasePath );

        // TryAdd keeps any TimeProvider registered earlier, for example a fake clock in tests, and
        // falls back to the system clock otherwise.
        services.TryAddSingleton( TimeProvider.System );

        // The factory runs only on first resolve, so the database object is not created at
        // registration time.
        services.AddSingleton( _ => new SQLiteDatabase( databasePath ) );

        services.AddSingleton<IStoryboardQueries>(
            provider => new SQLiteStoryboardQueries(
                provider.GetRequiredService<SQLiteDatabase>(),
                provider.GetRequiredService<IErrorLogger>() ) );

        // Screen is only the default; a source registered before this call wins, because TryAdd
        // skips an existing registration.
        services.TryAddSingleton<IPictureChangeSource>( PictureChangeSource.Screen );

        // The SQLite commands are created inside this factory and never registered, so storyboard
        // writes can only reach them through the stamping wrapper.
        services.AddSingleton<IStoryboardCommands>(
            provider => new PictureStampingStoryboardCommands(
                new SQLiteStoryboardCommands(
                    provider.GetRequiredService<SQLiteDatabase>(),
                    provider.GetRequiredService<TimeProvider>() ),
                provider.GetRequiredService<IStoryboardQueries>(),
                provider.GetRequiredService<IPictureChangeSource>(),
                provider.GetRequiredService<TimeProvider>() ) );

        services.AddSingleton<IPresentationQueries>(
            provider => new SQLitePresentationQueries(
                provider.GetRequiredService<SQLiteDatabase>(),
                provider.GetRequiredService<IErrorLogger>() ) );

        // Registered under its concrete type so the two interface registrations below can resolve
        // this one instance.
        services.AddSingleton(
            provider => new SQLitePresentationCommands(
                provider.GetRequiredService<SQLiteDatabase>(),
                provider.GetRequiredService<TimeProvider>(),
                provider.GetRequiredService<IErrorLogger>() ) );
        // Resolving the concrete type here, rather than constructing again, means commands and
        // change notifications share one object.
        services.AddSingleton<IPresentationCommands>(
            provider => provider.GetRequiredService<SQLitePresentationCommands>() );
        services.AddSingleton<IPresentationChanges>(
            provider => provider.GetRequiredService<SQLitePresentationCommands>() );

        services.AddSingleton<IMediaItemQueries>(
            provider => new SQLiteMediaItemQueries(
                provider.GetRequiredService<SQLiteDatabase>() ) );

        // One instance serves the four command interfaces and the overlay apply below, as with
        // the presentation commands.
        services.AddSingleton(
            provider => new SQLiteMediaItemCommands(
                provider.GetRequiredService<SQLiteDatabase>(),
                provider.GetRequiredService<TimeProvider>() ) );
        services.AddSingleton<IMediaItemCommands>(
            provider => provider.GetRequiredService<SQLiteMediaItemCommands>() );
        services.AddSingleton<IMediaItemFileStateCommands>(
            provider => provider.GetRequiredService<SQLiteMediaItemCommands>() );
        services.AddSingleton<IMediaTakeCommands>(
            provider => provider.GetRequiredService<SQLiteMediaItemCommands>() );
        services.AddSingleton<IMediaStyleStampCommands>(
            provider => provider.GetRequiredService<SQLiteMediaItemCommands>() );
        // Gets the same commands instance as the four interfaces above, not a second one.
        services.AddSingleton<IMediaOverlayApply>( provider => new SQLiteMediaOverlayApply(
            provider.GetRequiredService<SQLiteDatabase>(),
            provider.GetRequiredService<SQLiteMediaItemCommands>() ) );

        // Both calls return the collection, so the full registration reads as one chain.
        return services
            .AddVideoProducerLocalFiles()
            .AddVideoProducerPresentationContext();
    }

    /// <summary>
    /// TryAddEnumerable skips a second registration of this same implementation type, so calling
    /// the method twice does not list the source twice.
    /// </summary>
    internal static IServiceCollection AddVideoProducerPresentationContext(
        this IServiceCollection services )
    {
        // Added as one of possibly several sources; other agents can bring further sources.
        services.TryAddEnumerable( ServiceDescriptor.Singleton<IAgentOwnerContextSource,
            PresentationContextSource>() );

        return services;
    }
}
