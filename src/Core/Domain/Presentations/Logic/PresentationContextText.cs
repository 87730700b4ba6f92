/*
 * Composes the text an agent is given about a presentation. It writes a heading and id, then only
 * the non-blank fields and the step names. When one is passed, it adds the storyboard's own
 * document. When project files are passed, it adds a section with the folder, bin, problems,
 * media, and each record's keys and example. ProjectFilesContext carries those folder facts
 * together.
 */
using System.Text;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Shared.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;

/// <summary>A presentation's linked project folder: where it is, what is wrong in it, its media and the keys its records carry.</summary>
public sealed record ProjectFilesContext(string Folder, IReadOnlyList<ProjectFileProblem> Problems, IReadOnlyList<MediaItem> Media, string BinFolder)
{
    /// <summary>
    /// RecordKeys defaults to empty, so a context built without them still composes, with an empty
    /// keys section.
    /// </summary>
    public IReadOnlyList<PlanFileRecordKeys> RecordKeys { get; init; } = [];
}

/// <summary>The text an agent is given about a presentation.</summary>
public static class PresentationContextText
{
    public static string Compose(Presentation presentation, Storyboard? storyboard, ProjectFilesContext? projectFiles)
    {
        var text = new StringBuilder();
        text.AppendLine($"# Presentation {presentation.FriendlyID}: {presentation.Prospect}");
        text.AppendLine($"id: {presentation._id}");
        // Each field is paired with its label and printed only when not blank. A null due date or
        // target seconds becomes "" and is skipped. Status, an enum's ToString, is never blank, so
        // it is always printed. The date format and invariant culture make e.g. "due: 2030-01-31"
        // and "target seconds: 30.5" read the same on every computer.
        foreach (var (name, value) in new[] { ("purpose", presentation.Purpose), ("audience", presentation.Audience), ("hook", presentation.Hook),
                     ("status", presentation.Status.ToString()), ("folder", presentation.FolderName), ("due", presentation.DueDate?.ToString("yyyy-MM-dd") ?? ""),
                     ("target seconds", presentation.TargetSeconds?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "") })
            if (!string.IsNullOrWhiteSpace(value))
                text.AppendLine($"{name}: {value}");
        if (presentation.Steps.Count > 0)
            text.AppendLine("steps: " + string.Join(", ", presentation.Steps.Select(step => step.Name)));
        // A blank line separates the storyboard document, which ends with its own line break.
        if (storyboard is not null)
            text.AppendLine().Append(StoryboardContextText.Document(storyboard));
        // Without project files the text ends here, with no project section at all.
        if (projectFiles is null)
            return text.ToString();

        text.AppendLine().AppendLine($"## Project folder: {projectFiles.Folder}");
        text.AppendLine($"bin: {projectFiles.BinFolder}");
        // Headings carry counts even when zero, e.g. "### Problems (0)".
        text.AppendLine($"### Problems ({projectFiles.Problems.Count})");
        foreach (var problem in projectFiles.Problems)
            text.AppendLine($"- {problem.File}: {problem.Message} ({problem.Kind}; repairs: {string.Join(", ", problem.Repairs)})");
        text.AppendLine($"### Media ({projectFiles.Media.Count})");
        foreach (var item in projectFiles.Media)
            text.AppendLine($"- {item._id}: {item.RelativePath} ({item.Kind}{(item.Caption.Length > 0 ? ", " + item.Caption : "")})");
        text.AppendLine("### Record keys");
        foreach (var record in projectFiles.RecordKeys)
        {
            text.AppendLine($"#### {record.File}");
            foreach (var key in record.Keys)
                text.AppendLine($"- `{key.Name}` ({key.Type}){(key.Meaning.Length > 0 ? ": " + key.Meaning : "")}{(key.SetByApp ? " [set by the app]" : "")}");
            // An empty example writes no json fence.
            if (record.Example.Length > 0)
                text.AppendLine("```json").Append(record.Example).AppendLine("```");
        }
        return text.ToString();
    }
}
