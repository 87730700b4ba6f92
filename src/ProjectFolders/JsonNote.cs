/*
 * Pairs a project-file problem kind with a message in one immutable record.
 */
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;

namespace TELTATRO.VideoProducerContext.DataAccess.ProjectFolders;

internal sealed record JsonNote( ProjectFileProblemKind Kind, string Message );
