namespace TELTATRO.Agents.Drivers.Context;

/// <summary>Gives an agent what it works on for one kind of owner.</summary>
public interface IAgentOwnerContextSource
{
    string OwnerKind { get; }
    Task<AgentOwnerContext> Resolve(Guid ownerID, CancellationToken token);
}

/// <summary>The bin folder on disk an agent works in, and the document it is given.</summary>
public sealed class AgentOwnerContext(string? binFolder, string document)
{
    public string? BinFolder { get; } = binFolder;
    public string Document { get; } = document;
    public IReadOnlyList<string> AdditionalDirectories { get; set; } = [];
}
