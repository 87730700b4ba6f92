using System.Text.Json.Serialization;

namespace TELTATRO.Data.Core;

/// <summary>Anything stored under its own id.</summary>
public abstract class PersistableEntity
{
    [JsonPropertyName("_id")]
    public Guid _id { get; set; }

    /// <summary>The id a person reads in a message; the id itself unless the entity says otherwise.</summary>
    public string FriendlyID => FriendlyIDFunc();

    protected virtual Func<string> FriendlyIDFunc => () => _id.ToString("D");
}
