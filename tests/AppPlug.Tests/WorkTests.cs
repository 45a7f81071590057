using AppPlugs.Utils;
using System.IO;
using Xunit;

namespace AppPlug.Tests
{
    [Collection("Store")]
    public class WorkTests
    {
        private readonly StoreFixture store;

        public WorkTests(StoreFixture store)
        {
            this.store = store;
        }

        [Fact]
        public void StartDownloadApp_InstallsTheStoreAppsAndFailsTheUnknown()
        {
            var calls = new Calls();
            Assert.Equal(0, Work.Start("", "", calls.CallBack));
            Assert.Equal(0, Work.StartDownloadApp("DemoNote,NotInStore,DemoPaint"));

            Assert.True(calls.WaitFor(c => c.Name == "DemoPaint" && c.State >= 4));
            Assert.Contains(calls.All, c => c.Name == "DemoNote" && c.State == 4);
            Assert.Contains(calls.All, c => c.Name == "NotInStore" && c.State == 6 && c.ErrorCode == 2);
            Assert.Contains(calls.All, c => c.Name == "DemoPaint" && c.State == 4);
            Assert.True(File.Exists(Path.Combine(Files.FILE_DOWNLOAD_DIR_PATH, "DemoNote1.0.2.exe")));
            Assert.True(File.Exists(Path.Combine(Files.FILE_DOWNLOAD_DIR_PATH, "DemoPaint2.3.exe")));
        }
    }
}
