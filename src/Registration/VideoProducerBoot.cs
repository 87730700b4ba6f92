using System;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.DependencyInjection;

using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.DataAccess.Domain.Storyboards;
using TELTATRO.VideoProducerContext.DataAccess.Media;
using TELTATRO.VideoProducerContext.DataAccess.Persistence;

namespace TELTATRO.VideoProducerContext.DataAccess.Registration;

/// <summary>
/// Boots the project database: the schema compatibility gate that runs before
/// the database is initialised, then the one-time data moves every launch runs.
/// </summary>
public static class VideoProducerBoot
{
	public static async Task<VideoProducerBootResult> Open(IServiceProvider provider, CancellationToken token)
	{
		SQLiteDatabase database = provider.GetRequiredService<SQLiteDatabase>();
		// The gate runs against the database file before Initialize, so it sees the schema as it
		// was on disk.
		SchemaGateResult gate = SchemaCompatibilityGate.Apply(database.DatabasePath, provider.GetRequiredService<IErrorLogger>());

		await database.Initialize(token).ConfigureAwait(false);

		// The one-time data moves need the initialised database and run every launch; only the
		// clip prompt count is reported.
		int moved = await new ClipPromptMove(database, provider.GetRequiredService<IErrorLogger>()).Run(token).ConfigureAwait(false);

		await new KeyframeTitleFill(database, provider.GetRequiredService<IErrorLogger>()).Run(token).ConfigureAwait(false);

		// The overlay watch is started only when a file-change source is registered.
		if(provider.GetService<IFileChangeSource>() is not null)
			provider.GetRequiredService<MediaOverlayWatch>().Start();

		// For example, 1 moved gives "moved 1 clip prompt onto cards"; 0 gives no line.
		return new VideoProducerBootResult(gate.BannerLine, moved is 0 ? null : $"moved {moved} clip {(moved is 1 ? "prompt" : "prompts")} onto cards");
	}
}
