using System;
using System.Drawing;

namespace Ponte
{
    public static class PcCaptures
    {
        public static string Folder(bool videos) { throw new NotImplementedException(); }
        public static string NewPath(bool video) { throw new NotImplementedException(); }
        public static void SavePrint(Bitmap image, string path) { throw new NotImplementedException(); }
    }
}
