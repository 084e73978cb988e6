using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Bravibex.Classes;
using Bravibex.Helper;
using Xunit;

namespace Bravibex.Tests
{
    public class FirmwareDownloadTests : IDisposable
    {
        /// <summary>
        /// Guid names keep the folders of each test apart, and Dispose deletes both.
        /// </summary>
        private readonly string serverFolder = Path.Combine(Path.GetTempPath(), "s3-" + Guid.NewGuid());
        private readonly string localFolder = Path.Combine(Path.GetTempPath(), "fw-" + Guid.NewGuid());
        // What AppInfo reads as Application.ProductName and ProductVersion in the program.
        private static readonly Assembly product = typeof(Program).Assembly;
        private static readonly Version current = new Version(product.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion);
        private readonly string setup = "Setup_" + product.GetCustomAttribute<AssemblyProductAttribute>().Product + "_";
        private NodeStub server;

        private void Serve(params string[] setupVersions)
        {
            Directory.CreateDirectory(Path.Combine(serverFolder, "Device", "Firmwares"));
            Directory.CreateDirectory(Path.Combine(serverFolder, "Device", "Setup"));
            Directory.CreateDirectory(localFolder);
            File.WriteAllText(Path.Combine(serverFolder, "Device", "Firmwares", "a.bin"), "firmware a");
            File.WriteAllText(Path.Combine(serverFolder, "Device", "Firmwares", "b.bin"), "firmware b");
            // notes.txt checks that only .bin files count as firmwares.
            File.WriteAllText(Path.Combine(serverFolder, "Device", "Firmwares", "notes.txt"), "no firmware");
            // a.bin already exists locally, which leaves b.bin as the only new firmware.
            File.WriteAllText(Path.Combine(localFolder, "a.bin"), "firmware a");
            foreach (string version in setupVersions)
            {
                // Setup files are named "Setup_", the product name, "_", the version and ".msi".
                File.WriteAllText(Path.Combine(serverFolder, "Device", "Setup", setup + version + ".msi"), "setup " + version);
            }
            // The last argument is the bucket name that App opens.
            server = new NodeStub("s3-server.js", port => $"\"{serverFolder}\" {port} firmware");
        }

        private AppInfo App()
        {
            AppInfo app = new AppInfo(new S3Bucket("firmware", "S3RVER", "S3RVER", server.Url), "Device", localFolder);
            app.DownloadAllInfos();
            return app;
        }

        public void Dispose()
        {
            // A test may already have disposed the server, so Dispose is then called a second
            // time.
            server?.Dispose();
            Directory.Delete(serverFolder, true);
            Directory.Delete(localFolder, true);
        }

        [Fact]
        public void ServerIsAvailableOnlyWhileItRuns()
        {
            Serve();
            AppInfo app = App();
            Assert.True(app.IsServerAvailable);
            server.Dispose();
            Assert.False(app.IsServerAvailable);
            string report = null;
            UI.AnswerMessageBox("OK", text => report = text);
            // With the server stopped, DownloadNewVersion only reports that in a message box.
            app.DownloadNewVersion();
            Assert.Equal("Server is not available.", report);
        }

        [Fact]
        public void NewFirmwaresAreTheServersFirmwaresMissingLocally()
        {
            Serve();
            Assert.Equal(new[] { "b.bin" }, App().NewFirmwares);
        }

        [Fact]
        public void DownloadAllFirmwaresStoresThemAndReportsThem()
        {
            Serve();
            AppInfo app = App();
            string report = null;
            UI.AnswerMessageBox("OK", text => report = text);
            app.DownloadAllFirmwares();
            Assert.Equal("firmware b", File.ReadAllText(Path.Combine(localFolder, "b.bin")));
            Assert.Contains("b.bin", report);
            Assert.Empty(app.NewFirmwares);
        }

        [Fact]
        public void DownloadAllFirmwaresHidenStoresThemWithoutAsking()
        {
            Serve();
            App().DownloadAllFirmwaresHiden();
            Assert.Equal("firmware b", File.ReadAllText(Path.Combine(localFolder, "b.bin")));
        }

        [Fact]
        public void NewVersionIsASetupAboveTheProgramsVersion()
        {
            Serve(new Version(current.Major + 1, 0, 0, 0).ToString());
            Assert.True(App().NewVersionAvailable);
            server.Dispose();
            Directory.Delete(serverFolder, true);
            Serve("0.0.0.1");
            Assert.False(App().NewVersionAvailable);
        }

        [Fact]
        public void DownloadNewVersionStoresTheSetup()
        {
            string version = new Version(current.Major + 1, 0, 0, 0).ToString();
            // An older setup is listed as well, so the newest one must be picked.
            Serve("0.0.0.1", version);
            AppInfo app = App();
            // The first message box is answered Yes and the one after it No.
            UI.AnswerMessageBox("Yes", question => UI.AnswerMessageBox("No"));
            app.DownloadNewVersion();
            Assert.Equal("setup " + version, File.ReadAllText(Path.Combine(localFolder, setup + version + ".msi")));
        }

        [Fact]
        public void RefreshFirmwaresAddsNewAndDropsDeletedFiles()
        {
            Serve();
            AppInfo app = App();
            UI.Pump(() => app.Firmwares.Count == 1);
            File.WriteAllText(Path.Combine(localFolder, "c.bin"), "firmware c");
            // An empty file must not be listed, just as Firmware leaves its FileName empty.
            File.WriteAllText(Path.Combine(localFolder, "empty.bin"), "");
            // RefreshFirmwares returns true when files were added. Removals alone give false, as
            // the second call shows.
            Assert.True(app.RefreshFirmwares());
            Assert.Equal(new[] { "a.bin", "c.bin" }, app.Firmwares.Select(x => x.FileName).OrderBy(x => x));
            File.Delete(Path.Combine(localFolder, "a.bin"));
            File.Delete(Path.Combine(localFolder, "empty.bin"));
            Assert.False(app.RefreshFirmwares());
            Assert.Equal(new[] { "c.bin" }, app.Firmwares.Select(x => x.FileName));
        }
    }
}
