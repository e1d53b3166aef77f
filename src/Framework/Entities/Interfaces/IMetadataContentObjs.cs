/*
 * Contract for entities that hold metadata as a list of named values.
 */
using System.Collections.Generic;
using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.Framework.Entities.Interfaces
{
    public interface IMetadataContentObjs
    {
        List<MetadataValue> MetadataContentObjs { get; set; }
    }
}
