namespace TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;

using System.ComponentModel;
using System.Diagnostics;

/// <summary>Restoring a project file from Git, through the git found on this computer's path.</summary>
internal static class ProjectFolderGit
{
	private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

	/// <summary>
	/// Git is run once per process, and only when a folder is inside a repository, because the
	/// &amp;&amp; in CanRestore stops before the path check.
	/// </summary>
	private static readonly Lazy<bool> IsOnPath = new(CheckOnPath);

	/// <summary>True when there is a Git that can restore files in a folder of a Git repository.</summary>
	public static bool CanRestore ( string projectFolder )
	{
		return IsInsideRepository(projectFolder) && IsOnPath.Value;
	}

	/// <summary>Puts the relative path's version from the Git commit in its place, overwriting what is there. Nothing else.</summary>
	public static void Restore ( string projectFolder , string relativeFile )
	{
		// --literal-pathspecs makes git take the name as written, so * or ? match only themselves;
		// "--" keeps a name from being read as a revision. Checking out from HEAD also resets any
		// staged change to the file.
		var (exitCode, output) =
			Run(projectFolder, "--literal-pathspecs", "checkout", "HEAD", "--", relativeFile);
		if (exitCode != 0)
		{
			var first = FirstLine(output);
			// An empty error stream falls back to the exit code.
			throw new InvalidOperationException(first is { Length: > 0 } ? first : $"git stopped with exit code {exitCode}.");
		}
	}

	/// <summary>A Git repository holds its own folder at .git, or a file by that name when it is linked from elsewhere;
	/// inside one means the file can be written back to Git's record. Searches upward, the way Git does.</summary>
	private static bool IsInsideRepository ( string folder )
	{
		var current = new DirectoryInfo(folder);
		while (current != null)
		{
			var marker = Path.Combine(current.FullName, ".git");
			if (Directory.Exists(marker) || File.Exists(marker))
				return true;
			current = current.Parent;
		}

		return false;
	}

	/// <summary>Whether running "git" by name finds Git on this computer's path, decided once. "git --version" always reports
	/// its own version, whatever folder it runs in, so a zero exit is really Git being there.</summary>
	private static bool CheckOnPath ()
	{
		try
		{
			// The working folder only has to exist; --version does not depend on it.
			var (exitCode, _) = Run(Environment.CurrentDirectory, "--version");
			return exitCode == 0;
		}
		catch (Exception error) when (error is Win32Exception or InvalidOperationException)
		{
			return false;
		}
	}

	/// <summary>Runs git with these arguments in that folder, reading both streams whole so a full pipe cannot stall git; the
	/// output returned is what git wrote to its error stream. A Git that runs past the timeout dies rather than being left
	/// running with its lock on the file.</summary>
	private static (int ExitCode, string Output) Run ( string workingFolder , params string[] arguments )
	{
		var startInfo =
			new ProcessStartInfo("git")
				{ WorkingDirectory = workingFolder, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
		foreach (var argument in arguments)
			startInfo.ArgumentList.Add(argument); // one argument after another, never one string to split: a real name holds spaces and parentheses.

		using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("git could not be started.");
		// Both streams are read from the start; standard output is discarded.
		var error = process.StandardError.ReadToEndAsync();
		process.StandardOutput.ReadToEndAsync(); // read so a full pipe cannot stall git
		if (!process.WaitForExit(Timeout))
		{
			try
			{
				// Kill throws InvalidOperationException when git has exited between the timeout
				// and the kill; it is swallowed so the timeout message is thrown.
				process.Kill(entireProcessTree: true);
			}
			catch (InvalidOperationException)
			{
			}

			throw new InvalidOperationException("git did not finish within 10 seconds.");
		}

		// error.Result then waits until the error stream has been read to its end.
		process.WaitForExit();
		return (process.ExitCode, error.Result);
	}

	/// <summary>The first non-empty line of git's complaint.</summary>
	private static string FirstLine ( string text )
	{
		return text.Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.Length > 0) ?? "";
	}
}
