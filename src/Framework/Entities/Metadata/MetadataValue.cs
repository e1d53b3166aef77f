/*
 * One name and string value pair in a metadata list.
 */
namespace GALREVAN.Framework.Entities.Metadata
{
    public class MetadataValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
