/*
 * Gives the app's shared code file access on Android. Both path methods resolve the same public
 * external-storage folder named Aquaflex. The other methods wrap System.IO calls on paths the
 * caller supplies, and the streams they return stay open until the caller disposes them.
 */
using System;

using Android.App;
using Velsavel.Products.AquaflexApp;
using Velsavel.Products.AquaflexApp.Models;

using OxyPlot;
using OxyPlot.Series;

using System.IO;

namespace Velsavel.Products.AquaflexApp.Droid
{
    public class VelsavelIO_Android : IVelsavelIO
    {
        public string GetStoragePath()
        {
            return Android.OS.Environment.GetExternalStoragePublicDirectory("Aquaflex").AbsolutePath;
        }

        public string GetTempPath()
        {
            return Android.OS.Environment.GetExternalStoragePublicDirectory("Aquaflex").AbsolutePath;
        }

        public void WriteToFile(string path, string content)
        {
            // Passing false for append truncates an existing file, so the content replaces the old
            // text instead of being added after it.
            using(var writer = new StreamWriter(path, false))
            {
                writer.Write(content);
            }
        }

        public void DeleteFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        public Stream CreateFile(string path)
        {
            return File.Open(path, FileMode.Create, FileAccess.ReadWrite);
        }

        public Stream OpenFile(string path)
        {
            // Unlike CreateFile, OpenOrCreate does not truncate, so existing bytes stay readable
            // and writes overwrite them in place.
            return File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite);
        }
    }
}
