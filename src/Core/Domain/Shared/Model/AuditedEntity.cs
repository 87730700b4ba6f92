using TELTATRO.Data.Core;

namespace TELTATRO.VideoProducerContext.Core.Domain.Shared.Model;

/// <summary>An entity with a number and the save stamps (see AuditStamp).</summary>
public abstract class AuditedEntity : PersistableEntity
{
    public int Number { get; set; }
    public DateTimeOffset DateCreated { get; set; }
    public string CreatedBy { get; set; } = "";
    public DateTimeOffset DateUpdated { get; set; }
    public string UpdatedBy { get; set; } = "";
}
