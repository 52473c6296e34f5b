// Stand-in for the Seldavex desktop client, which can't be had here: when started it writes its
// command line to started.txt beside itself and exits, so that a test can see that the launcher
// started it, and with what.
using System;
using System.IO;

namespace SeldavexDesktop
{
    public static class SeldavexDesktop
    {
        public static void Main(string[] args)
        {
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "started.txt"), string.Join(" ", args));
        }
    }
}
