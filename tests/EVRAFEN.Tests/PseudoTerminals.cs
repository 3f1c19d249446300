using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace EVRAFEN.Tests
{
    /// <summary>
    /// Runs a program that links pseudo-terminals at temporary paths (socat, or stubs/detector.sh),
    /// waits for the links, and ends it on Dispose.
    /// </summary>
    internal sealed class PseudoTerminals : IDisposable
    {
        private readonly Process _process;
        private readonly string[] _links;

        private PseudoTerminals(string fileName, string arguments, params string[] links)
        {
            _links = links;
            _process = Process.Start(new ProcessStartInfo(fileName, arguments) {UseShellExecute = false});
            var until = DateTime.Now.AddSeconds(10);
            while (!links.All(File.Exists) && DateTime.Now < until) Thread.Sleep(20);
        }

        /// <summary>
        /// The detector stand-in, started as stubs/detector.sh PORT ARGS.
        /// </summary>
        public static PseudoTerminals Detector(string port, string args)
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "detector.sh"))) root = Path.GetDirectoryName(root);
            return new PseudoTerminals("bash", Path.Combine(root, "stubs", "detector.sh") + " " + port + " " + args, port);
        }

        /// <summary>
        /// Two raw pseudo-terminals joined to each other.
        /// </summary>
        public static PseudoTerminals Pair(string port, string otherEnd)
        {
            return new PseudoTerminals("socat", "pty,raw,echo=0,link=" + port + " pty,raw,echo=0,link=" + otherEnd,
                port, otherEnd);
        }

        public static string NewPort()
        {
            return Path.Combine(Path.GetTempPath(), "evrafen-" + Guid.NewGuid().ToString("N"));
        }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill();
            _process.WaitForExit();
            foreach (var link in _links) File.Delete(link);
        }
    }
}
