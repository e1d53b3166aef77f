/*
 * Contract for entities that carry an image URL as text.
 */
namespace GALREVAN.Framework.Entities.Interfaces
{
    public interface IImageEntity
    {
        string ImageUrl { get; set; }
    }
}
