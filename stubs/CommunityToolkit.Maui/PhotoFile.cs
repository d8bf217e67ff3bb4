// Part of the phone-platform stand-in (namespace HeadlessPlatform), kept in this assembly because
// Microsoft.Maui.Essentials names CommunityToolkit.Maui a friend (as it does the real toolkit): only
// a friend can give a FileResult the platform's way of opening its file, which the portable
// FileResult lacks (OpenReadAsync throws). The stand-in camera and album hand these out.
using Microsoft.Maui.Storage;

namespace HeadlessPlatform
{
    /// <summary>A file of the phone, opened for reading as the platform opens a picked file.</summary>
    public class PhotoFile : FileResult
    {
        public PhotoFile(string fullPath) : base(fullPath)
        {
        }

        internal override Task<Stream> PlatformOpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }
}
