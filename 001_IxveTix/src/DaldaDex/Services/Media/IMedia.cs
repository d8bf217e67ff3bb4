/*
 * Contract for saving image bytes under a given name to the photo album.
 */
namespace DaldaDex.Services.Media
{
    public interface IMedia
    {
        void SavePictureToAlbum(byte[] arr, string name);
    }
}
