namespace TELTATRO.VideoProducerContext.Core.Domain.Shared.Model;

/// <summary>What a stored key means, as the plan file catalog tells an agent.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class PlanFileMeaningAttribute(string meaning) : Attribute
{
    public string Meaning { get; } = meaning;
}

/// <summary>A stored key that the app sets, not a person or an agent.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SetByAppAttribute : Attribute;
