namespace TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;

using System.Text;

/// <summary>The few inches of file system the project-folder back end touches, and no more: read one file as text, write one only if it
/// changed - so an edit that saves the text already there does not bump its date or fire a watcher event - and remove one.
/// Writes go to a sibling temporary name first. Dropbox watches the folder and lists a partly written file it has not yet
/// met, so a plain write could announce <c>presentation.json</c> before its storyboard. A move onto the finished name is one
/// thing Dropbox sees, or waits for. The handful of retries that follow absorb the last thing a concurrent writer does to a
/// file - a write that starts, or a move onto it, an instant before ours.</summary>
internal static class ProjectFolderFiles
{
	/// <summary>Tries before giving up on a conflict that a moment's wait would have cleared.</summary>
	private const int Attempts = 5;

	/// <summary>
	/// False writes no byte order mark, so a file starts with its JSON.
	/// </summary>
	private static readonly UTF8Encoding Utf8 = new(false);

	/// <summary>The file's text, with windows line ends folded to plain ones so Git reports no file as changed only because
	/// a text editor saved it on another platform; null when there is no such file.</summary>
	public static string? ReadText ( string path )
	{
		return
			Retrying
				(
				() => File.Exists(path)
					? File.ReadAllText(path, Utf8).Replace("\r\n", "\n")
					: null
				);
	}

	/// <summary>Writes the file at the path only when its text is not what is there already; true when it wrote.</summary>
	public static bool WriteIfChanged ( string path , string text )
	{
		// The read folds line ends, so a file with windows line ends whose text otherwise matches
		// counts as unchanged and is not rewritten.
		if (ReadText(path) == text)
			return false;
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		// A unique sibling name keeps the move on one volume, and two writers never share a
		// temporary file.
		var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			File.WriteAllText(temporaryPath, text, Utf8);
			Retrying
				(
				() =>
				{
					File.Move(temporaryPath, path, true);
					return (object?)null;
				}
				);
		}
		catch
		{
			// A failing cleanup is swallowed so the first error is the one rethrown.
			try
			{
				File.Delete(temporaryPath);
			}
			catch
			{
			}

			throw;
		}

		return true;
	}

	/// <summary>Removes the file, and says nothing when there is none.</summary>
	public static void Delete ( string path )
	{
		Retrying
			(
			() =>
			{
				if (File.Exists(path))
					File.Delete(path);
				return (object?)null;
			}
			);
	}

	/// <summary>
	/// Attempts one to four sleep 40, 80, 120 and 160 ms, 400 ms in all; the fifth failure
	/// propagates. A missing directory is not retried, since waiting would not create it.
	/// </summary>
	private static T Retrying <T>( Func<T> work )
	{
		var attempt = 1;
		while (true)
		{
			try
			{
				return work();
			}
			catch (Exception error) when
				(error is IOException or UnauthorizedAccessException && error is not DirectoryNotFoundException && attempt < Attempts)
			{
				Thread.Sleep(40 * attempt);
			}

			attempt++;
		}
	}
}
