using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace UniversalUpgradeTool.Tests
{
    // Starts the stand-in clock program (FakeClock.exe, next to the test dll) and waits for its "ready" line.
    static class FakeClocks
    {
        /// <summary>
        /// FakeClock.exe sits next to the test dll.
        /// </summary>
        static readonly string Exe = Path.Combine(Path.GetDirectoryName(typeof(FakeClocks).Assembly.Location), "FakeClock.exe");

        // Clocks on this machine (loopback addresses).
        public static IDisposable Start(params string[] clockArgs)
        {
            return Launch("mono", Quote(Exe, clockArgs));
        }

        // The private network's clock namespace (stubs/netns.sh), in whose app namespace the tests run; fails elsewhere.
        public static string Network()
        {
            string ns = Environment.GetEnvironmentVariable("UUT_CLOCK_NS");
            if (string.IsNullOrEmpty(ns))
                throw new InvalidOperationException("UUT_CLOCK_NS is not set: discovery broadcasts, so this test runs only inside the private network: run bash tests/run.sh (or NS=name stubs/netns.sh ...)");
            return ns;
        }

        // Clocks in the private network's clock namespace.
        public static IDisposable StartInNetwork(params string[] clockArgs)
        {
            // "ip netns exec" runs the clock inside the private network's namespace.
            return Launch("ip", "netns exec " + Network() + " mono " + Quote(Exe, clockArgs));
        }

        static string Quote(string exe, string[] args)
        {
            // Each argument is wrapped in double quotes, so values with spaces such as "MC7001
            // lab" stay one argument.
            return string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\""));
        }

        static IDisposable Launch(string file, string args)
        {
            var p = Process.Start(new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // Stderr is drained in the background so a full pipe can't stall the child, and its
            // text goes into the failure message.
            var err = p.StandardError.ReadToEndAsync();
            // ReadLine runs on a task so the wait can give up after 30 s.
            var ready = Task.Run(() => p.StandardOutput.ReadLine());
            if (!ready.Wait(30000) || ready.Result != "ready")
            {
                Stop(p);
                throw new Exception("the stand-in clock did not start: " + (err.Wait(2000) ? err.Result : ""));
            }
            return new Running(p);
        }

        static void Stop(Process p)
        {
            try
            {
                // A process that exits between the check and Kill throws
                // InvalidOperationException, which is ignored below.
                if (!p.HasExited)
                    p.Kill();
                // Waits up to 10 s so the clock is gone before the next test starts one.
                p.WaitForExit(10000);
            }
            catch (InvalidOperationException)
            {
            }
            p.Dispose();
        }

        class Running : IDisposable
        {
            Process p;
            public Running(Process p) { this.p = p; }
            public void Dispose()
            {
                if (p != null)
                    Stop(p);
                // Clearing the process makes a second Dispose do nothing.
                p = null;
            }
        }
    }
}
