/*
 * Starts one store process on a free loopback port for the "Store" collection and serves it a
 * catalog of demo apps written to a fresh temp folder. Environment variables point the data
 * folder, the registry and the base URL at that folder and that store. Each line the store prints
 * is kept in Log for tests to check. StopWork and Calls let tests return Work to its state before
 * Start and wait for particular callbacks. Tests in the assembly run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AppPlug.Tests
{
    // One store stand-in on loopback for every test, with the data folder and registry isolated
    // (PlugManager is one per process, so the tests run one at a time).
    public class StoreFixture : IDisposable
    {
        public static readonly string Bin = Path.GetDirectoryName(new Uri(typeof(StoreFixture).Assembly.CodeBase).LocalPath);
        /// <summary>
        /// A new GUID for each run gives each run its own folder, which Dispose deletes.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "AppPlugTests-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        public readonly List<string> Log = new List<string>();
        private Process store;

        public StoreFixture()
        {
            // Port 0 has the OS choose a free port. The listener is stopped at once so Store.exe
            // can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Directory.CreateDirectory(Root);
            // Files computes its paths once in static fields, so these variables must be set
            // before Files is first used, which the fixture constructor does ahead of the
            // collection's tests.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("APPPLUGS_BASE_URL", Url);
            // The relative name DemoSetup.msi in the catalog is resolved by the store against this
            // folder, and the store sends it as appId 9 under that name.
            File.Copy(Path.Combine(Bin, "Installer.exe"), Path.Combine(Root, "DemoSetup.msi"));
            // The three absolute paths are kept as they are by the store's Path.Combine, so those
            // apps serve the same Installer.exe bytes. DemoSlow's rate of 2048 makes the store
            // send 1 KB chunks with a 500 ms pause after each, slow enough to catch mid-download.
            File.WriteAllText(Path.Combine(Root, "catalog.json"), "[" +
                "{\"appId\":1,\"appName\":\"DemoNote\",\"versionNo\":\"1.0.2\",\"file\":\"" + Path.Combine(Bin, "Installer.exe") + "\"}," +
                "{\"appId\":2,\"appName\":\"DemoPaint\",\"versionNo\":\"2.3\",\"file\":\"" + Path.Combine(Bin, "Installer.exe") + "\"}," +
                "{\"appId\":3,\"appName\":\"DemoSlow\",\"versionNo\":\"0.9\",\"rate\":2048,\"file\":\"" + Path.Combine(Bin, "Installer.exe") + "\"}," +
                "{\"appId\":9,\"appName\":\"DemoMsi\",\"versionNo\":\"1\",\"file\":\"DemoSetup.msi\"}]");
            StartStore();
        }

        public void StartStore()
        {
            var started = new ManualResetEventSlim();
            // Arguments are the port, taken from Url after its last colon, then the catalog path.
            store = Process.Start(new ProcessStartInfo(Path.Combine(Bin, "Store.exe"), Url.Substring(Url.LastIndexOf(':') + 1) + " " + Path.Combine(Root, "catalog.json"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            store.OutputDataReceived += (sender, e) =>
            {
                lock (Log)
                {
                    // e.Data is null when the output closes, so Log can end with a null entry
                    // after StopStore.
                    Log.Add(e.Data);
                }
                // The store prints its first line only after its listener has started, so any
                // output means it is accepting requests.
                started.Set();
            };
            store.BeginOutputReadLine();
            Assert.True(started.Wait(20000), "the store stand-in did not start");
        }

        public void StopStore()
        {
            store.Kill();
            // Waiting for exit means a following StartStore does not run while the old process is
            // still alive.
            store.WaitForExit();
        }

        // KillWorks brings Work back to where it was before Start, once its errorCode 6 has dropped the callback.
        public static void StopWork()
        {
            var calls = new Calls();
            // Start must succeed first because KillWorks answers 1 on a Work that is not started.
            Assert.Equal(0, Work.Start("", "", calls.CallBack));
            Assert.Equal(0, Work.KillWorks());
            Assert.True(calls.WaitFor(c => c.ErrorCode == 6));
            // Waits until Work has cleared its callback, which it does at some point after
            // reporting errorCode 6.
            while (Work.TheAppCallBack != null)
            {
                Thread.Sleep(100);
            }
            Thread.Sleep(200);
        }

        public void Dispose()
        {
            StopStore();
            // The recursive delete removes the data, registry, catalog and download files made
            // under Root.
            Directory.Delete(Root, true);
        }
    }

    [CollectionDefinition("Store")]
    public class StoreCollection : ICollectionFixture<StoreFixture>
    {
    }

    // What the host's callback was handed, in order.
    public class Calls
    {
        public class Call
        {
            public string Name;
            public int State;
            public int ErrorCode;
        }

        public readonly List<Call> All = new List<Call>();

        public void CallBack(string name, int process, int downPro, long peace, long size, long total, int state, int errorCode)
        {
            lock (All)
            {
                All.Add(new Call { Name = name, State = state, ErrorCode = errorCode });
                // Wakes any WaitFor blocked on All so that it checks the new entry.
                Monitor.PulseAll(All);
            }
        }

        public bool WaitFor(Func<Call, bool> match, int seconds = 60)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            lock (All)
            {
                while (!All.Exists(c => match(c)))
                {
                    if (DateTime.Now > end)
                    {
                        return false;
                    }
                    // Waiting at most 500 ms at a time lets the deadline be checked even when no
                    // callback arrives.
                    Monitor.Wait(All, 500);
                }
                return true;
            }
        }
    }
}
