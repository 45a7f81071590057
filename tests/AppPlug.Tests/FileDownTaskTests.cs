/*
 * Drives FileDownTask directly against the store process from StoreFixture. The download runs on
 * its own thread, so each test blocks on a ManualResetEventSlim that a callback sets, and fails if
 * that does not happen within 20 seconds.
 */
using AppPlugs.Utils;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace AppPlug.Tests
{
    [Collection("Store")]
    public class FileDownTaskTests
    {
        private readonly StoreFixture store;

        public FileDownTaskTests(StoreFixture store)
        {
            this.store = store;
        }

        [Fact]
        public void DownloadFile_ResumesThePartialTmpFile()
        {
            string path = Path.Combine(StoreFixture.Root, "resume.exe");
            byte[] source = File.ReadAllBytes(Path.Combine(StoreFixture.Bin, "Installer.exe"));
            // 1000 bytes of 'X' make the task ask for bytes 1000 onward, and the store answers 206
            // with the rest. The expected file is the Xs followed by the source from byte 1000,
            // which proves the kept bytes were not fetched again.
            File.WriteAllBytes(path + ".tmp", Enumerable.Repeat((byte)'X', 1000).ToArray());
            var done = new ManualResetEventSlim();
            new FileDownTask("resume", (tag, file) => done.Set(), (tag, size, percent, peace) => { })
                .DownloadFile(store.Url + "/as-service/download/1", path, false);

            Assert.True(done.Wait(20000));
            Assert.Equal(Enumerable.Repeat((byte)'X', 1000).Concat(source.Skip(1000)), File.ReadAllBytes(path));
            // On success the tmp is renamed to the final path rather than copied.
            Assert.False(File.Exists(path + ".tmp"));
        }

        [Fact]
        public void DownloadFile_ReportsMinus100WhenItFails()
        {
            long[] reported = null;
            var done = new ManualResetEventSlim();
            new FileDownTask("missing", (tag, file) => { }, (tag, size, percent, peace) =>
            {
                reported = new[] { size, percent, peace };
                done.Set();
            }).DownloadFile(store.Url + "/as-service/download/404", Path.Combine(StoreFixture.Root, "missing.exe"), false);

            Assert.True(done.Wait(20000));
            Assert.Equal(new long[] { -100, -100, -100 }, reported);
        }

        [Fact]
        public void GetTheTargetRealType_ReadsContentDisposition()
        {
            // appId 9 is the DemoSetup.msi copy, whose name the store sends in
            // Content-Disposition.
            Assert.Equal("msi", FileDownTask.GetTheTargetRealType(store.Url + "/as-service/download/9"));
        }
    }
}
