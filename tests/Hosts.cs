using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace CID_Info_Provider.Tests
{
    /// <summary>
    /// Starts stubs/server.py over a temporary folder and points the program's web requests at it
    /// through http_proxy, as the start command does.
    /// </summary>
    public sealed class Hosts : IDisposable
    {
        public const string Container = "store/api/chihiro/00_09_000/container/";
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly Process server;

        public Hosts()
        {
            Directory.CreateDirectory(folder);
            server = Process.Start(new ProcessStartInfo("python3",
                string.Format("\"{0}\" \"{1}\"", Path.Combine(Stubs, "server.py"), folder))
            { RedirectStandardOutput = true, UseShellExecute = false });
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + server.StandardOutput.ReadLine());
        }

        /// <summary>
        /// The stubs folder of the checkout that holds the tests.
        /// </summary>
        public static string Stubs
        {
            get
            {
                string root = AppContext.BaseDirectory;
                while (!Directory.Exists(Path.Combine(root, "stubs")))
                    root = Path.GetDirectoryName(root.TrimEnd('/'));
                return Path.Combine(root, "stubs");
            }
        }

        public void Dispose()
        {
            server.Kill();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Serves the data at the URL path, on any host, and returns its link on the package host.
        /// </summary>
        public string Put(string path, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path)));
            File.WriteAllBytes(Path.Combine(folder, path), data);
            return "http://pkg.test/" + path;
        }

        public string Put(string path, string text) => Put(path, Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// A package header: item table at 0x500 with 7 items and license 2, the layout byte at
        /// 0x13, the content ID at 48, versions 03.55, 01.00 and 00.00 from versionOffset and the
        /// install folder "GAME" at installOffset.
        /// </summary>
        public static byte[] Package(string cid, byte layout = 0xD0, int versionOffset = 0x109, int installOffset = 0x130)
        {
            byte[] data = new byte[0x600];
            new byte[] { 0x7F, 0x50, 0x4B, 0x47, 0, 0, 0, 0, 0, 0, 0x05, 0 }.CopyTo(data, 0);
            data[0x13] = layout;
            data[23] = 7;
            Encoding.ASCII.GetBytes(cid).CopyTo(data, 48);
            data[versionOffset] = 0x03;
            data[versionOffset + 1] = 0x55;
            data[versionOffset + 3] = 0x01;
            Encoding.ASCII.GetBytes("GAME").CopyTo(data, installOffset);
            data[0x50B] = 2;
            return data;
        }
    }

    [CollectionDefinition("Hosts")]
    public class HostsCollection : ICollectionFixture<Hosts>
    {
    }
}
