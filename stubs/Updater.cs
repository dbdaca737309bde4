// Stand-in for Updater.exe, the separate update program that "Check for updates" starts: it
// writes the arguments it got, one a line, to updater-args.txt in its working directory.
using System.IO;

static class Updater
{
    static void Main(string[] args)
    {
        File.WriteAllLines("updater-args.txt", args);
    }
}
