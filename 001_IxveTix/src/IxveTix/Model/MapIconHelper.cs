/*
 * Downloads the pictures listed in the configuration into a local file cache, then serves cached
 * picture bytes by name. One shared instance holds the list of picture names and URLs and a ready
 * flag. LoadIcons fills both on a background task and posts progress text to a label on the main
 * thread. GetIcon and GetIconV2 return null until that load finishes. After that they read a
 * picture's cache file and keep its bytes on the matching item. GetIconStream reads the same cache
 * file into a memory stream without checking the flag.
 */
using IxveTix.Helpers;
using Microsoft.Maui.Controls;
using System.Xml.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO;

namespace IxveTix.Model
{
    public class MapIconHelper
    {
        /// <summary>
        /// Created on the first read of Instance and reused after that, so every caller shares one
        /// picture list and one ready flag.
        /// </summary>
        private static MapIconHelper _instance;
        private IFileSaveLoad _fileManager;
        /// <summary>
        /// Set only after the loop has handled every picture; the byte getters return null while it
        /// is false.
        /// </summary>
        private bool isInit = false;
        /// <summary>
        /// Each item pairs a picture name with its full URL; each load replaces the whole list.
        /// </summary>
        private List<PictureItem> _pictureMap = new List<PictureItem>();

        private MapIconHelper()
        {
            _fileManager = DependencyService.Get<IFileSaveLoad>();
        }

        public static MapIconHelper Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new MapIconHelper();
                return _instance;
            }
        }

        /// <summary>
        /// The work runs on a thread-pool task, so every label change is posted to the main thread
        /// because the label is a UI control.
        /// </summary>
        public Task LoadIcons(Label progressLabel) => Task.Run(async () =>
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                progressLabel.IsVisible = true;
                progressLabel.Text = "Pictures: 0%";
            });
            try
            {
                var pictures = GlobalStorage.Config.GetPicturesNode();
                // Without a pictures node the method returns before the list is replaced or isInit
                // is set, so the getters keep returning null.
                if (pictures == null)
                {
                    return;
                }
                _pictureMap = new();
                // Each URL is this urlprefix value followed directly by the picture's Path
                // attribute, with no separator added.
                var urlPrefix = pictures.Attribute("urlprefix").Value;
                var name = "";
                var path = "";
                foreach (var pic in pictures.Elements())
                {
                    name = pic.Attribute("Pic")!.Value;
                    path = pic.Attribute("Path")!.Value;
                    _pictureMap.Add(new PictureItem()
                    {
                        Name = name,
                        Url = urlPrefix + path
                    });
                }
                for (int i = 0; i < _pictureMap.Count; i++)
                {
                    var picUrlMap = _pictureMap[i];
                    // The cache file name comes from the URL alone, and the getters rebuild it the
                    // same way, so a changed URL maps to a new cache file.
                    var fileName = "piccache/" + picUrlMap.Url.GetStableHashCode().ToString();
                    var fstream = _fileManager.OpenFile(fileName);
                    // A file that already has content counts as cached and is not downloaded
                    // again; with no file to store it in, the picture is skipped.
                    if (fstream != null && fstream.Length == 0)
                    {
                        var client = new HttpClient();
                        var data = await client.GetStreamAsync(picUrlMap.Url);
                        data.CopyTo(fstream);
                        data.Dispose();
                    }
                    fstream?.Dispose();
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // With 4 pictures each step is 25, so index 2 shows 50.0%; the value comes
                        // from the loop index, not a count of finished downloads.
                        var progress = i * (100f / _pictureMap.Count);
                        progressLabel.Text = "Pictures: " + progress.ToString("0.0") + "%";
                    });
                }
                // Reached only if no step threw; an exception jumps to the catch and leaves the
                // getters returning null.
                this.isInit = true;
            }
            catch (Exception ex)
            {
            }
            finally
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                });
            }
        });

        [Obsolete]
        public byte[] GetIcon(XElement poi, string themeName)
        {
            try
            {
                if (!isInit)
                {
                    return null;
                }
                // The theme's Symbols/Pic element names the child of the POI's first node that
                // holds the lookup value, and its children map each value to a picture name.
                var picTag = GlobalStorage.Config.GetGDropBoxThemeByName(themeName).Element("Symbols").Element("Pic");
                var maxzoom = int.Parse(picTag.Attribute("MaxZoom").Value);
                var attrname = picTag.Attribute("AttrName").Value;
                var atrrdata = ((XElement)poi.FirstNode).Element(attrname);
                if (atrrdata == null)
                {
                    return null;
                }
                var pic = picTag.Elements().Where(x => x.Attribute("Value").Value == atrrdata.Value).FirstOrDefault();
                if (pic == null)
                {
                    return null;
                }
                var picName = pic.Attribute("Pic").Value;
                var picRes = _pictureMap.Where(p => p.Name == picName).FirstOrDefault();
                // Bytes are read from the file once and then kept on the item, so later lookups of
                // the same picture skip the file.
                if (picRes.IconData != null)
                {
                    return picRes.IconData;
                }
                var fileName = "piccache/" + picRes.Url.GetStableHashCode().ToString();
                // A listed picture whose file was never written yields null rather than an empty
                // array.
                if (!_fileManager.IsFileExists(fileName))
                {
                    return null;
                }
                var fstream = _fileManager.OpenFile(fileName);
                var buffer = new byte[fstream.Length];
                fstream.Read(buffer, 0, buffer.Length);
                fstream.Dispose();
                picRes.IconData = buffer;
                return buffer;
            }
            catch (Exception ex)
            {
            }
            return null;
        }

        public byte[] GetIconV2(CSymbol color)
        {
            try
            {
                if (!isInit)
                {
                    return null;
                }
                // A null symbol, a null extra style or an empty icon name all fall through to the
                // final null return.
                if (color != null && color.ExtraStyle != null && !string.IsNullOrEmpty(color.ExtraStyle.PointIconName))
                {
                    var picName = color.ExtraStyle.PointIconName;
                    // If no item has this name, picRes is null and reading its property throws;
                    // the catch swallows that, and the method returns null.
                    var picRes = _pictureMap.Where(p => p.Name == picName).FirstOrDefault();
                    if (picRes.IconData != null)
                    {
                        return picRes.IconData;
                    }
                    var fileName = "piccache/" + picRes.Url.GetStableHashCode().ToString();
                    if (!_fileManager.IsFileExists(fileName))
                    {
                        return null;
                    }
                    var fstream = _fileManager.OpenFile(fileName);
                    var buffer = new byte[fstream.Length];
                    fstream.Read(buffer, 0, buffer.Length);
                    fstream.Dispose();
                    picRes.IconData = buffer;
                    return buffer;
                }
            }
            catch (Exception ex)
            {
            }
            return null;
        }

        /// <summary>
        /// Unlike the byte getters, this neither checks isInit nor keeps the bytes, and it has no
        /// catch, so failures reach the caller.
        /// </summary>
        public Stream GetIconStream(string name)
        {
            var picRes = _pictureMap.Where(p => p.Name == name).FirstOrDefault();
            var fileName = "piccache/" + picRes.Url.GetStableHashCode().ToString();
            if (!_fileManager.IsFileExists(fileName))
            {
                return null;
            }
            var stream = _fileManager.OpenFile(fileName);
            if (stream == null)
            {
                return null;
            }
            // Copying into memory lets the file stream be disposed here; the copy is rewound to
            // position 0 so the caller reads from the start.
            var memoryStream = new MemoryStream();
            stream.CopyTo(memoryStream);
            stream.Dispose();
            memoryStream.Seek(0, SeekOrigin.Begin);
            return memoryStream;
        }
    }
}
