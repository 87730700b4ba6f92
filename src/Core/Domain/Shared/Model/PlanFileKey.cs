namespace TELTATRO.VideoProducerContext.Core.Domain.Shared.Model;

/// <summary>One key of a plan file record.</summary>
public sealed record PlanFileKey(string Name, string Type, string Meaning, bool SetByApp);

/// <summary>A plan file record, its keys and, for a card, an example.</summary>
public sealed record PlanFileRecordKeys(string File, IReadOnlyList<PlanFileKey> Keys, string Example);
