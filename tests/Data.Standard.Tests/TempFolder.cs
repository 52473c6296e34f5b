using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using SeldavexWeb;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Data.Standard.Tests
{
    /// <summary>
    /// A new folder under the system's temp folder, deleted on Dispose; it also runs the command
    /// line tools (openssl, osslsigncode) that the signature tests need, and can serve its
    /// site subfolder through the Seldavex Web stand-in.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        private HttpListener _server;

        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DrasaTraTests-" + Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(this.Path);
        }

        public string File(string name) => System.IO.Path.Combine(this.Path, name);

        public void Run(string program, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(program, arguments) { WorkingDirectory = this.Path, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, $"{program} {arguments}: {output.Result}{error}");
            }
        }

        /// <summary>
        /// Makes a throwaway self-signed certificate name.pem with its key name.key (validity ended
        /// yesterday when expired), signs a copy of the PE file with it and gives its thumbprint.
        /// </summary>
        public string SignCopy(string peFile, string signedFile, string name, bool expired = false)
        {
            if (expired)
            {
                this.Run("openssl", $"genrsa -out {name}.key 2048");
                this.Run("openssl", $"req -new -key {name}.key -subj /CN={name} -out {name}.csr");
                this.Run("openssl", $"x509 -req -in {name}.csr -signkey {name}.key -days -1 -out {name}.pem");
            }
            else
            {
                this.Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout {name}.key -out {name}.pem -subj /CN={name} -days 30");
            }

            this.Run("osslsigncode", $"sign -certs {name}.pem -key {name}.key -h sha256 -in \"{peFile}\" -out \"{signedFile}\"");
            this.Run("openssl", $"x509 -in {name}.pem -outform der -out {name}.cer");
            return new System.Security.Cryptography.X509Certificates.X509Certificate2(this.File(name + ".cer")).Thumbprint;
        }

        /// <summary>
        /// Serves the subfolder "site" on a free loopback port, under each of the loopback
        /// addresses given; gives the first address's root.
        /// </summary>
        public Uri Serve(params string[] hosts)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Directory.CreateDirectory(this.File("site"));
            _server = SeldavexWebServer.Serve(this.File("site"), Array.ConvertAll(hosts, x => $"http://{x}:{port}/"));
            return new Uri($"http://{hosts[0]}:{port}/");
        }

        public void WriteSiteFile(string relativePath, byte[] content)
        {
            var path = System.IO.Path.Combine(this.File("site"), relativePath);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            System.IO.File.WriteAllBytes(path, content);
        }

        public static byte[] Zip(params (string Name, byte[] Content)[] entries)
        {
            using (var zip = new MemoryStream())
            {
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
                {
                    foreach (var (name, content) in entries)
                    {
                        using (var entry = archive.CreateEntry(name).Open())
                        {
                            entry.Write(content, 0, content.Length);
                        }
                    }
                }

                return zip.ToArray();
            }
        }

        public void Dispose()
        {
            _server?.Close();
            try
            {
                Directory.Delete(this.Path, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
