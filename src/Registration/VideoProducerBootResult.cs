/*
 * Carries the database banner and an optional clip-prompt trace line.
 */
namespace TELTATRO.VideoProducerContext.DataAccess.Registration;

public sealed record VideoProducerBootResult(string DatabaseBanner, string ClipPromptTraceLine = null);
