/*
 * Image size choices: full size or one of four fixed resolutions.
 */
namespace IxveTix
{
    public enum ImageSize
    {
        FullSize,
        IS1600x1200,
        IS1200x900,
        IS800x600,
        IS400x300,
    }
}
