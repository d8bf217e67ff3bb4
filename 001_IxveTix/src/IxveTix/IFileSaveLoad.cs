/*
 * Platform file operations. These include saving and loading text by file name, opening streams,
 * and deleting files or directories with a callback. There are also existence checks, app and
 * external folder paths, and image loading into Image or ZoomableImage controls, with cache
 * deletion.
 */
using System;
using System.IO;
using IxveTix.Controls;

namespace IxveTix
{
    public interface IFileSaveLoad
    {
        void SaveText(string filename, string text);
        string LoadText(string filename);
        Stream OpenFile(string path);
        void DeleteFile(string path);
        void DeleteDirectory(string path, EventHandler callbcak);
        void GetImageSource(Microsoft.Maui.Controls.Image image, ImageItem imageInfo, int maxSize = -1, Action doneCallback = null);
        void DeleteImageCache(ImageItem imageInfo);
        void SetImageSource(ZoomableImage zimage, ImageItem source);
        bool IsFileExists(string path);
        string GetExternalFolder();
        string GetAppFolder();
    }
}
