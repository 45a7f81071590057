/*
 * Runs Work through the calls a host makes, against the store process and the isolated folders
 * from StoreFixture. Each test checks the codes Work returns and the name, state and errorCode
 * triples its callback receives. One Work, one download folder and one cache are shared by all
 * tests, so tests start Work again, may stop it first with StoreFixture.StopWork, and clear files
 * that would change the outcome. The tests expect state 1 while downloading, 3 while installing
 * and 4 when done, and state 6 for failures, with errorCode 2 for an app not in the store, 1 when
 * the store is unreachable, 5 after an abort and 6 after a kill.
 */
using AppPlugs.Utils;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace AppPlug.Tests
{
    // One test a job, through Work as the host calls it.
    [Collection("Store")]
    public class WorkTests
    {
        private readonly StoreFixture store;

        public WorkTests(StoreFixture store)
        {
            this.store = store;
        }

        private static Calls Start()
        {
            var calls = new Calls();
            Assert.Equal(0, Work.Start("", "", calls.CallBack));
            return calls;
        }

        // DemoSlow is served slowly enough to be caught part-way; a file left by an earlier test would be installed at once.
        private static void StartSlowDownload(Calls calls)
        {
            // Without this, an earlier test's finished file would go straight to install and skip
            // state 1.
            File.Delete(Path.Combine(Files.FILE_DOWNLOAD_DIR_PATH, "DemoSlow0.9.exe"));
            Assert.Equal(0, Work.StartDownloadApp("DemoSlow"));
            Assert.True(calls.WaitFor(c => c.Name == "DemoSlow" && c.State == 1));
        }

        [Fact]
        public void Start_NullCallbackAnswers2_AndCallsBeforeStartAnswer1()
        {
            StoreFixture.StopWork();
            // A null callback is refused with 2 and leaves Work unstarted, so each following call
            // answers 1.
            Assert.Equal(2, Work.Start("", "", null));
            Assert.Equal(1, Work.StartDownloadApp("DemoNote"));
            Assert.Equal(1, Work.ResumeDownloadApp());
            Assert.Equal(1, Work.AbortAndDelAll());
            Assert.Equal(1, Work.KillWorks());
            // Ends with Work started so later tests do not find it stopped.
            Start();
        }

        [Fact]
        public async Task StartDownloadApp_InstallsTheStoreAppsAndFailsTheUnknown()
        {
            var calls = Start();
            Assert.Equal(2, Work.StartDownloadApp(""));
            // NotInStore is not in the catalog, so silentList leaves it out; the other two are
            // saved as appName + versionNo + ".exe".
            Assert.Equal(0, Work.StartDownloadApp("DemoNote,NotInStore,DemoPaint"));

            // Waiting only on DemoPaint, the last name, relies on DemoNote having finished before
            // it.
            Assert.True(calls.WaitFor(c => c.Name == "DemoPaint" && c.State >= 4));
            Assert.Contains(calls.All, c => c.Name == "DemoNote" && c.State == 4);
            Assert.Contains(calls.All, c => c.Name == "NotInStore" && c.State == 6 && c.ErrorCode == 2);
            Assert.Contains(calls.All, c => c.Name == "DemoPaint" && c.State == 4);
            Assert.True(File.Exists(Path.Combine(Files.FILE_DOWNLOAD_DIR_PATH, "DemoNote1.0.2.exe")));
            Assert.True(File.Exists(Path.Combine(Files.FILE_DOWNLOAD_DIR_PATH, "DemoPaint2.3.exe")));
            lock (store.Log)
            {
                Assert.Contains("appExposure appId=1", store.Log);
                // The store logs the last path segment of each report it receives, so these lines
                // show that Work reported exposure, download and install of appId 1 with type 1.
                Assert.Contains("appDownload appId=1 type=1", store.Log);
                Assert.Contains("appInstall appId=1 type=1", store.Log);
            }
            // A list answered with code 0 and no data is an empty list, not a failure.
            Assert.Empty(await NetWorks.CreateTheNetArrTask<AppPlugs.AppInfo>("sts/appExposure", "{\"appId\":1}"));
        }

        [Fact]
        public void StartDownloadApp_ResumesADownloadLeftByAHostThatStopped()
        {
            StoreFixture.StopWork();
            // Writes the cache that AppInsUtils reads, with State 1 as if a host had stopped
            // mid-download; on load that entry becomes paused (2), and the download must still
            // finish.
            Files.SaveSettings("[{\"appId\":1,\"appName\":\"DemoNote\",\"versionNo\":\"1.0.2\",\"State\":1,\"downloadUrl\":\"" + store.Url + "/as-service/download/1\"}]");
            var calls = Start();
            Assert.Equal(0, Work.StartDownloadApp("DemoNote"));
            Assert.True(calls.WaitFor(c => c.Name == "DemoNote" && c.State == 4));
        }

        [Fact]
        public void ResumeDownloadApp_AfterTheStoreFailed_InstallsTheApps()
        {
            var calls = Start();
            // Stopping the store before the request makes it fail with errorCode 1, and the
            // finally block restarts the store even if an assert fails, so later tests still have
            // it.
            store.StopStore();
            try
            {
                Assert.Equal(0, Work.StartDownloadApp("DemoNote,DemoPaint"));
                Assert.True(calls.WaitFor(c => c.State == 6 && c.ErrorCode == 1));
            }
            finally
            {
                store.StartStore();
            }

            // No names are passed here; the apps from the failed run are the ones expected to
            // install.
            Assert.Equal(0, Work.ResumeDownloadApp());
            Assert.True(calls.WaitFor(c => c.Name == "DemoPaint" && c.State >= 4));
            Assert.Contains(calls.All, c => c.Name == "DemoNote" && c.State == 4);
            Assert.Contains(calls.All, c => c.Name == "DemoPaint" && c.State == 4);
        }

        [Fact]
        public void AbortAndDelAll_Reports5_DeletesTheFiles_AndStartsNoOtherApp()
        {
            var calls = Start();
            StartSlowDownload(calls);
            Assert.Equal(0, Work.AbortAndDelAll());

            Assert.True(calls.WaitFor(c => c.State == 6 && c.ErrorCode == 5));
            // The download folder is empty afterwards, including DemoSlow's .tmp.
            Assert.Empty(Directory.GetFiles(Files.FILE_DOWNLOAD_DIR_PATH));
            // Apart from the abort's own report, nothing reached install or a final state after
            // the abort.
            Assert.DoesNotContain(calls.All, c => c.State >= 3 && c.ErrorCode != 5);

            // Work accepts downloads after an abort without a new Start, and DemoSlow starts again
            // from nothing since its tmp is gone.
            Assert.Equal(0, Work.StartDownloadApp("DemoSlow"));
            Assert.True(calls.WaitFor(c => c.Name == "DemoSlow" && c.State == 4));

            // Aborted while the first app installs: the next app is not started.
            calls = Start();
            Assert.Equal(0, Work.StartDownloadApp("DemoNote,DemoPaint"));
            Assert.True(calls.WaitFor(c => c.Name == "DemoNote" && c.State == 3));
            // Gives DemoNote's install a second to run so that the abort lands during the install.
            System.Threading.Thread.Sleep(1000);
            Assert.Equal(0, Work.AbortAndDelAll());
            Assert.True(calls.WaitFor(c => c.ErrorCode == 5));
            // Returns false if DemoPaint gets no callback within 5 seconds, which is what the test
            // expects.
            Assert.False(calls.WaitFor(c => c.Name == "DemoPaint", 5));
        }

        [Fact]
        public void KillWorks_Reports6_DropsTheCallback_UntilStartAgain()
        {
            var calls = Start();
            StartSlowDownload(calls);
            Assert.Equal(0, Work.KillWorks());

            Assert.True(calls.WaitFor(c => c.State == 6 && c.ErrorCode == 6));
            // Once killed, Work answers 1, as before Start.
            Assert.Equal(1, Work.StartDownloadApp("DemoNote"));
            while (Work.TheAppCallBack != null)
            {
                System.Threading.Thread.Sleep(100);
            }
            // Kept to check at the end that the old Calls got nothing from the next run.
            int count = calls.All.Count;

            var again = Start();
            Assert.Equal(0, Work.StartDownloadApp("DemoNote"));
            Assert.True(again.WaitFor(c => c.Name == "DemoNote" && c.State == 4));
            Assert.Equal(count, calls.All.Count);
        }

        [Fact]
        public void GetRunTaskData_AfterARun_GivesEachApp()
        {
            var calls = Start();
            Assert.Equal(0, Work.StartDownloadApp("DemoNote,NotInStore"));
            Assert.True(calls.WaitFor(c => c.Name == "NotInStore" && c.State == 6));

            var tasks = Work.GetRunTaskData();
            // Only this run's two apps are listed, in the order they were given, even though
            // earlier tests ran other apps.
            Assert.Equal(2, tasks.Count);
            Assert.Equal(new object[] { "DemoNote", 4, 100, 0 }, new object[] { tasks[0].appName, tasks[0].State, tasks[0].upPercent, tasks[0].errorCode });
            // Size is the byte count of Installer.exe, the file the store sends for DemoNote.
            Assert.Equal(new FileInfo(Path.Combine(StoreFixture.Bin, "Installer.exe")).Length, tasks[0].Size);
            Assert.Equal(new object[] { "NotInStore", 6, 2 }, new object[] { tasks[1].appName, tasks[1].State, tasks[1].errorCode });
        }

        [Fact]
        public void GetTheAppPath_FindsInstalledAndMappedApps()
        {
            Start();
            foreach (string name in new[] { "DemoPath1.0", "Google Chrome" })
            {
                string setup = Path.Combine(StoreFixture.Root, name + ".exe");
                File.Copy(Path.Combine(StoreFixture.Bin, "Installer.exe"), setup, true);
                // Run with /S, each copy registers its file name as DisplayName with an install
                // folder under data/Programs, which is where XDG_DATA_HOME points
                // LocalApplicationData.
                Process.Start(setup, "/S").WaitForExit();
            }
            string programs = Path.Combine(StoreFixture.Root, "data", "Programs");

            // The partial name "DemoPath" finds the app registered as "DemoPath1.0".
            Assert.Equal(Path.Combine(programs, "DemoPath1.0"), Work.GetTheAppPath("DemoPath"));
            // The Chinese name is expected to reach "Google Chrome" through the name mapping, not
            // through the registry name.
            Assert.Equal(Path.Combine(programs, "Google Chrome"), Work.GetTheAppPath("谷歌浏览器"));
            // An empty name and a name with no match each give their own fixed message instead of
            // a path.
            Assert.Equal("请输入正确的应用名称", Work.GetTheAppPath(""));
            Assert.Equal("未查找到相关路径", Work.GetTheAppPath("NoSuchApp"));
        }
    }
}
