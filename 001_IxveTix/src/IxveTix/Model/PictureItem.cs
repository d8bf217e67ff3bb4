/*
 * Plain holder for a picture's name, URL and raw icon bytes.
 */
using Newtonsoft.Json;

namespace IxveTix.Model
{
    class PictureItem
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public byte[] IconData { get; set; }
    }
}
