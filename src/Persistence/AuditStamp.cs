using TELTATRO.VideoProducerContext.Core.Domain.Shared.Model;

namespace TELTATRO.VideoProducerContext.DataAccess.Persistence;

/// <summary>
/// The save-time audit stamping the stores share.
/// </summary>
/// <remarks>
/// <para>
/// The provider fills the audit columns once, at the save seam, so no per-entity mapper in the
/// contexts carries audit code: an entity's identity is assigned when unassigned, created-at /
/// created-by are stamped on first save only, and updated-at / updated-by are refreshed on
/// every save.
/// </para>
/// <para>
/// Values written over those columns by a contexts-layer save are overruled by the stamp: the
/// audit fields are the provider's concern, not the caller's.
/// </para>
/// </remarks>
public static class AuditStamp
{
    /// <summary>
    /// Stamps the entity's audit fields for a save performed now by the running user.
    /// </summary>
    /// <param name="entity">The entity about to be saved.</param>
    /// <param name="isNew">Whether the save inserts the entity, stamping created-at / created-by.</param>
    /// <param name="clock">The time source for the save.</param>
    /// <returns>The entity it stamped.</returns>
    public static T Apply<T>(T entity, bool isNew, TimeProvider clock) where T : AuditedEntity
    {
        // The user name and the clock's local time, with its offset, are both fixed once here, so
        // every field stamped by this save shares one instant and one user.
        return Apply(entity, isNew, Environment.UserName, clock.GetLocalNow());
    }

    /// <summary>
    /// Stamps the entity's audit fields for a save: identity when unassigned, created-at /
    /// created-by when new, updated-at / updated-by always.
    /// </summary>
    /// <param name="entity">The entity about to be saved.</param>
    /// <param name="isNew">Whether the save inserts the entity, stamping created-at / created-by.</param>
    /// <param name="userName">The running user, for the created-by / updated-by columns.</param>
    /// <param name="now">The wall-clock instant of the save.</param>
    /// <returns>The entity it stamped.</returns>
    public static T Apply<T>(T entity, bool isNew, string userName, DateTimeOffset now) where T : AuditedEntity
    {
        // An identity already assigned is kept, so a re-save keeps the row's key.
        if (entity._id == Guid.Empty)
        {
            entity._id = Guid.NewGuid();
        }

        // On an update the created-at / created-by values the entity already carries are left as
        // they are.
        if (isNew)
        {
            entity.DateCreated = now;
            entity.CreatedBy = userName;
        }

        // A new entity gets the same instant for created and updated.
        entity.DateUpdated = now;
        entity.UpdatedBy = userName;
        return entity;
    }
}
