/*
 * Contract for entities identified by a Guid Id.
 */
using System;

namespace GALREVAN.Framework.Entities.Interfaces
{
    public interface IIdEntity
    {
        Guid Id { get; set; }
    }
}
