/*
 * Contract for entities that hold metadata text along with its content type.
 */
namespace GALREVAN.Framework.Entities.Interfaces
{
    public interface IMetadataContent
    {
        string MetadataContent { get; set; }
        string MetaContentType { get; set; }
    }
}
