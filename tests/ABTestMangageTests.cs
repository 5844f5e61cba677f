/*
 * xUnit tests for Downloader, ABTest and ABPriceTest. They use a local HttpListener that serves
 * fixed JSON, and free ports that nothing answers to force the fallback to saved files. Each test
 * class derives from TempFolder, so every test instance gets its own temp folder and HKCU subkey,
 * and both are removed on dispose. Tests also set ABTest's static RegPath and IsInitialize
 * directly to set up each case.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// ABTest and ABPriceTest keep static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ABTestMangage.Tests
{
    public enum Group { Default, A, B }

    /// <summary>
    /// Serves one JSON body on 127.0.0.1 at a free port.
    /// </summary>
    public sealed class JsonServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public string Url { get; }

        /// <summary>
        /// The constructor picks a free port, starts listening and queues the first accept.
        /// </summary>
        public JsonServer(string json)
        {
            Url = FreeUrl();
            listener.Prefixes.Add(Url);
            listener.Start();
            Accept(Encoding.UTF8.GetBytes(json));
        }

        private void Accept(byte[] body)
        {
            listener.BeginGetContext(result =>
            {
                try
                {
                    var context = listener.EndGetContext(result);
                    // Re-arming before writing lets the server answer repeated requests, which the
                    // price test needs when it calls the same URL twice.
                    Accept(body);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (Exception) { }
            }, null);
        }

        /// <summary>
        /// An address on 127.0.0.1 that nothing answers until a server takes it.
        /// </summary>
        public static string FreeUrl()
        {
            // Port 0 lets the OS choose an unused port. Stopping straight away releases it, so
            // requests are refused until a JsonServer binds that address.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        public void Dispose() { listener.Close(); }
    }

    public abstract class TempFolder : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so each instance gets a distinct
        /// folder and registry subkey.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "ABTestMangageTests", Guid.NewGuid().ToString("N"));
        protected readonly string RegName = @"Software\ABTestMangageTests" + Guid.NewGuid().ToString("N");

        protected TempFolder() { Directory.CreateDirectory(Folder); }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
            // Passing false means no exception when a test never created the subkey.
            Registry.CurrentUser.DeleteSubKeyTree(RegName, false);
        }
    }

    public class DownloaderTests : TempFolder
    {
        [Fact]
        public void DownloadsIntoNewFolderThenReadsSavedFileWhenUnanswered()
        {
            // The "new" subfolder does not exist yet, so the test checks that the download creates
            // it.
            string path = Path.Combine(Folder, "new", "abtest.json");
            string url;
            using (var server = new JsonServer("{\"ABGroups\":[{\"ABTestName\":\"t1\",\"IsOpen\":1}]}"))
            {
                url = server.Url + "abtest.json";
                var first = Downloader.DownLoadConfigFromQny<ABTest.ABGroup>(url, path);
                Assert.Equal("t1", first.Item1.ABGroups[0].ABTestName);
                Assert.True(File.Exists(path));
            }
            // The server is gone at this point, so this result must come from the file the first
            // call saved.
            var second = Downloader.DownLoadConfigFromQny<ABTest.ABGroup>(url, path);
            Assert.Equal("t1", second.Item1.ABGroups[0].ABTestName);
        }

        [Fact]
        public void UnansweredUrlWithoutSavedFileGivesEmptyResultAndError()
        {
            // A fresh free URL with no saved file: the test expects a non-null object with null
            // ABGroups and an error message without 成功.
            var result = Downloader.DownLoadConfigFromQny<ABTest.ABGroup>(JsonServer.FreeUrl() + "abtest.json", Path.Combine(Folder, "abtest.json"));
            Assert.NotNull(result.Item1);
            Assert.Null(result.Item1.ABGroups);
            Assert.False(string.IsNullOrEmpty(result.Item2));
            Assert.DoesNotContain("成功", result.Item2);
        }
    }

    public class ABTestTests : TempFolder
    {
        /// <summary>
        /// Weight 0 for A and 1 for B make B the only expected pick, which keeps the assertions
        /// deterministic.
        /// </summary>
        private const string Weights = "\"Weights\":[{\"ABGroupName\":\"A\",\"Weight\":0},{\"ABGroupName\":\"B\",\"Weight\":1}]";
        private const string Config = "{\"ABGroups\":[{\"ABTestName\":\"open\",\"IsOpen\":1," + Weights + "},{\"ABTestName\":\"closed\",\"IsOpen\":0," + Weights + "}]}";

        private string RegPath(string suffix) { return @"HKEY_CURRENT_USER\" + RegName + suffix; }

        /// <summary>
        /// The download URL points at a port nothing answers, so Initialize can only use the config
        /// file written just before.
        /// </summary>
        private void InitializeFromSavedConfig()
        {
            string savePath = Path.Combine(Folder, "abtest.json");
            File.WriteAllText(savePath, Config);
            ABTest.Initialize(RegPath(""), JsonServer.FreeUrl() + "abtest.json", savePath);
        }

        [Fact]
        public void NewUserGetsWeightedGroupAndKeepsIt()
        {
            InitializeFromSavedConfig();
            Assert.Equal(Group.B, ABTest.NewUserGetRoleGroup<Group>("open", true));
            // The assigned group name is stored under ABTest.RegPath as a value named after the
            // test.
            Assert.Equal("B", Registry.GetValue(ABTest.RegPath, "open", null));
            // Passing false still returns B because the stored value is read back.
            Assert.Equal(Group.B, ABTest.NewUserGetRoleGroup<Group>("open", false));

            Assert.Equal(Group.Default, ABTest.NewUserGetRoleGroup<Group>("closed", true));
            // The new empty subkey holds no stored group, so a user who is not new falls back to
            // Default, the first enum member.
            ABTest.RegPath = RegPath(@"\notNew");
            Assert.Equal(Group.Default, ABTest.NewUserGetRoleGroup<Group>("open", false));
        }

        [Fact]
        public void OldUserIsAssignedOnlyWhenNotNew()
        {
            InitializeFromSavedConfig();
            Assert.Equal(Group.B, ABTest.OldUserGetRoleGroup<Group>("open", false));
            ABTest.RegPath = RegPath(@"\new");
            Assert.Equal(Group.Default, ABTest.OldUserGetRoleGroup<Group>("open", true));
        }

        [Fact]
        public void EmptyArgumentOrNoInitializeThrows()
        {
            Assert.Throws<Exception>(() => ABTest.Initialize(RegPath(""), "", Path.Combine(Folder, "abtest.json")));
            // Reset explicitly because static state left by earlier tests could still say
            // initialized.
            ABTest.IsInitialize = false;
            Assert.Throws<Exception>(() => ABTest.NewUserGetRoleGroup<Group>("open", true));
            Assert.Throws<Exception>(() => ABTest.OldUserGetRoleGroup<Group>("open", false));
        }
    }

    public class ABPriceTestTests : TempFolder
    {
        /// <summary>
        /// Channel "on" has an open uninstall offer and a year price; channel "off" has isOpen "0".
        /// </summary>
        private const string Prices = "{\"abPrice\":{" +
            "\"on\":{\"uninstall\":{\"isOpen\":\"1\",\"discount\":\"5\",\"price\":\"49\",\"orginPrice\":\"99\"},\"year\":{\"price\":\"199\"}}," +
            "\"off\":{\"uninstall\":{\"isOpen\":\"0\",\"price\":\"49\"}}}}";

        [Fact]
        public void OpenChannelGivesOfferAndSavedFileReadsBack()
        {
            string savePath = Path.Combine(Folder, "abprice.json");
            using (var server = new JsonServer(Prices))
            {
                Assert.Null(ABPriceTest.DynamicPriceCludle(server.Url + "abprice.json", savePath, "off"));
                var offer = ABPriceTest.DynamicPriceCludle(server.Url + "abprice.json", savePath, "on");
                Assert.Equal("49", offer.uninstall.price);
                Assert.Equal("199", offer.year.price);
            }
            // GetLocationPriceDaTa takes no path, yet the test expects it to read the discount
            // back from savePath after the server has stopped.
            Assert.Equal("5", ABPriceTest.GetLocationPriceDaTa().uninstall.discount);
        }

        [Fact]
        public void UnknownChannelOrUnansweredUrlGivesNull()
        {
            string savePath = Path.Combine(Folder, "abprice.json");
            using (var server = new JsonServer(Prices))
            {
                // The server answers any path with the same body, so only the unknown channel can
                // cause the null here.
                Assert.Null(ABPriceTest.DynamicPriceCludle(server.Url, savePath, "missing"));
            }
            // A different save path with no file leaves nothing to fall back on when the URL goes
            // unanswered.
            Assert.Null(ABPriceTest.DynamicPriceCludle(JsonServer.FreeUrl(), Path.Combine(Folder, "other.json"), "on"));
        }
    }
}
