using System;
using System.Diagnostics;
using System.IO;

namespace BrareRia.Tests
{
    /// <summary>
    /// A self-signed RSA-1024 certificate and its key, made with the machine's openssl in a
    /// temporary folder that is removed afterwards.
    /// </summary>
    public sealed class OpenSslKeys : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "brareria-tests-" + Guid.NewGuid().ToString("N"));

        public OpenSslKeys()
        {
            Directory.CreateDirectory(Dir);
            Run("req -x509 -newkey rsa:1024 -nodes -subj /CN=Test -days 1 -keyout key.pem -out cert.pem");
            Run("x509 -in cert.pem -outform DER -out cert.der");
            Run("rsa -in key.pem -traditional -outform DER -out key.der");
            Run("rsa -in key.pem -pubout -outform DER -out pub.der");
        }

        public string PathOf(string name) { return Path.Combine(Dir, name); }

        public byte[] Read(string name) { return File.ReadAllBytes(PathOf(name)); }

        /// <summary>Runs openssl in Dir and returns its standard output; a failure fails the test.</summary>
        public string Run(string args)
        {
            var psi = new ProcessStartInfo("openssl", args)
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var p = Process.Start(psi))
            {
                var stderr = p.StandardError.ReadToEndAsync();
                string stdout = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new InvalidOperationException("openssl " + args + ": " + stderr.Result);
                return stdout;
            }
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }
    }
}
