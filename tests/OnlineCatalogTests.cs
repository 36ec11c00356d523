using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace BranoZa
{
    public sealed class OnlineCatalogTests : IDisposable
    {
        private static readonly string Setting = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "importer-server.txt");
        private readonly Dictionary<string, byte[]> served = new Dictionary<string, byte[]>();
        private readonly HttpListener listener = new HttpListener();
        private readonly string server;

        public OnlineCatalogTests()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            server = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add(server + "/");
            listener.Start();
            Task.Run(Serve);
            File.WriteAllText(Setting, server);
            served["/car.dff"] = TestGame.Chunk(0x10);
            served["/car.txd"] = TestGame.Chunk(0x16);
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                byte[] body;
                context.Response.StatusCode = served.TryGetValue(context.Request.Url.PathAndQuery, out body) ? 200 : 404;
                if (body != null) context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private static string Sha(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }

        private string Package(string id, string name, string type, int targetId, string version, string host)
        {
            return "{\"id\":\"" + id + "\",\"releaseId\":\"r1\",\"name\":\"" + name + "\",\"type\":\"" + type + "\",\"targetId\":" + targetId +
                ",\"targetName\":\"infernus\",\"version\":\"" + version + "\",\"channel\":\"stable\",\"author\":\"tester\"" +
                ",\"dffUrl\":\"" + host + "/car.dff\",\"txdUrl\":\"" + host + "/car.txd\",\"dffSha256\":\"" + Sha(served["/car.dff"]) +
                "\",\"txdSha256\":\"" + Sha(served["/car.txd"]) + "\",\"dffSize\":20,\"txdSize\":20}";
        }

        private void Publish(params string[] packages)
        {
            served["/api/v1/catalog?channel=stable"] = Encoding.UTF8.GetBytes("{\"packages\":[" + string.Join(",", packages) + "]}");
        }

        [Fact]
        public async Task SyncReturnsTheChannelsPackagesSortedByTypeThenName()
        {
            Publish(Package("c", "Cheetah", "vehicle", 415, "1.0.0", server), Package("a", "Banshee", "vehicle", 429, "1.0.0", server),
                Package("s", "Worker", "skin", 27, "2.1.0-beta", server));

            List<OnlinePackage> packages = await OnlineCatalogService.GetCatalogAsync("stable");

            Assert.Equal(new[] { "Worker", "Banshee", "Cheetah" }, packages.ConvertAll(p => p.Name).ToArray());
            Assert.Equal(429, packages[1].TargetId);
        }

        [Fact]
        public async Task SyncRefusesForeignHostsBadPackagesAndPlainHttpServers()
        {
            Publish(Package("a", "Banshee", "vehicle", 429, "1.0.0", server.Replace("127.0.0.1", "localhost")));
            await Assert.ThrowsAsync<InvalidDataException>(() => OnlineCatalogService.GetCatalogAsync("stable"));
            Publish(Package("a", "Banshee", "vehicle", 429, "1.0", server));
            await Assert.ThrowsAsync<InvalidDataException>(() => OnlineCatalogService.GetCatalogAsync("stable"));
            Publish(Package("a", "Banshee", "vehicle", 27, "1.0.0", server));
            await Assert.ThrowsAsync<InvalidDataException>(() => OnlineCatalogService.GetCatalogAsync("stable"));
            File.WriteAllText(Setting, "http://catalog.example");
            InvalidDataException refused = await Assert.ThrowsAsync<InvalidDataException>(() => OnlineCatalogService.GetCatalogAsync("stable"));
            Assert.Equal("The importer server must use HTTPS.", refused.Message);
        }

        [Fact]
        public async Task InstallStoresVerifiedDownloadsAndRecordsThePackage()
        {
            using (TestGame game = new TestGame())
            {
                Publish(Package("a", "Banshee", "vehicle", 429, "1.0.0", server), Package("b", "Cheetah", "vehicle", 415, "1.0.0", server));
                List<OnlinePackage> packages = await OnlineCatalogService.GetCatalogAsync("stable");
                OnlinePackage package = packages[0];
                byte[] dff = await OnlineCatalogService.DownloadAssetAsync(package.DffUrl);
                byte[] txd = await OnlineCatalogService.DownloadAssetAsync(package.TxdUrl);

                OnlinePackageInstaller.Install(game.Game, package, dff, txd);

                Assert.Equal(new[] { "infernus.dff", "infernus.txd" }, ImgArchive.Read(game.Samp("custom.img")).Entries.ConvertAll(e => e.Name).ToArray());
                InstalledOnlinePackage installed = OnlinePackageInstaller.LoadInstalled(game.Game)["a"];
                Assert.Equal("1.0.0", installed.Version);
                Assert.Equal("Banshee", installed.Name);

                OnlinePackageInstaller.Install(game.Game, packages[1], dff, txd);
                Assert.Equal(new[] { "b" }, new List<string>(OnlinePackageInstaller.LoadInstalled(game.Game).Keys));
            }
        }

        [Fact]
        public async Task InstallRefusesAFingerprintMismatchAndLeavesTheArchive()
        {
            using (TestGame game = new TestGame())
            {
                Publish(Package("a", "Banshee", "vehicle", 429, "1.0.0", server));
                OnlinePackage package = (await OnlineCatalogService.GetCatalogAsync("stable"))[0];
                byte[] before = File.ReadAllBytes(game.Samp("custom.img"));
                byte[] tampered = TestGame.Chunk(0x10);
                tampered[19] = 1;

                Assert.Throws<InvalidDataException>(() => OnlinePackageInstaller.Install(game.Game, package, tampered, served["/car.txd"]));

                Assert.Equal(before, File.ReadAllBytes(game.Samp("custom.img")));
                Assert.Empty(OnlinePackageInstaller.LoadInstalled(game.Game));
            }
        }

        public void Dispose()
        {
            listener.Close();
            File.Delete(Setting);
        }
    }
}
