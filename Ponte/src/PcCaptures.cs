using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Ponte
{
    /// <summary>
    /// Prints go to the user's Pictures\Ponte and videos to Videos\Ponte.
    /// </summary>
    public static class PcCaptures
    {
        public static string Folder(bool videos)
        {
            return Path.Combine(Environment.GetFolderPath(videos ? Environment.SpecialFolder.MyVideos : Environment.SpecialFolder.MyPictures), "Ponte");
        }

        /// <summary>
        /// Creates the folder and returns a file name not taken yet, from the local time:
        /// "Ponte 2025-01-31 14.05.09.png", then "Ponte 2025-01-31 14.05.09 (2).png" and so on.
        /// </summary>
        public static string NewPath(bool video)
        {
            string folder = Folder(video), stem = "Ponte " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss"), extension = video ? ".mp4" : ".png";
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, stem + extension);
            for (int i = 2; File.Exists(path); i++) path = Path.Combine(folder, stem + " (" + i + ")" + extension);
            return path;
        }

        public static void SavePrint(Bitmap image, string path) { image.Save(path, ImageFormat.Png); }
    }
}
