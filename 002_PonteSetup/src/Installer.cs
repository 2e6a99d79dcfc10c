using System;

namespace Ponte.Setup
{
    static class Installer
    {
        public static string RunPS(string script, string parameter, string value) { throw new NotImplementedException(); }
        public static string Prepare() { throw new NotImplementedException(); }
        public static string TailscalePath() { throw new NotImplementedException(); }
        public static void Open(string file, string args) { throw new NotImplementedException(); }
    }
}
