/*
 * Exercises the Simple.File helpers against a temporary folder. The helpers cover copying a folder
 * over existing files, byte and text writes whose parent folders do not exist yet, appending and
 * reading text, and a one-level listing. They also cover recursive delete including a read-only
 * file, content-type to extension mapping, and HTTP download from a local HttpListener. xUnit
 * builds a new instance per test, so the constructor and Dispose give each test its own root and
 * remove it afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using SFile = Simple.File;

namespace Simple.Tests
{
    public class FileTests : IDisposable
    {
        /// <summary>
        /// The GUID suffix keeps separate runs and test instances from sharing one folder.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "simple-file-" + Guid.NewGuid().ToString("N"));

        public FileTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }

        /// <summary>
        /// Joins the parts under the root with the platform separator, e.g. P("dst", "a.txt") gives
        /// root/dst/a.txt.
        /// </summary>
        private string P(params string[] parts)
        {
            return Path.Combine(new[] { root }.Concat(parts).ToArray());
        }

        [Fact]
        public void CopyDeleteWriteAndRead()
        {
            SFile.WriteText(P("src", "a.txt"), "one");
            SFile.WriteFile(P("src", "sub", "deeper", "b.bin"), new byte[] { 1, 2, 3 });
            SFile.WriteText(P("dst", "a.txt"), "old");

            // dst/a.txt already holds "old", so the read below shows the copy overwrites existing
            // files, and sub/deeper shows nested folders are recreated.
            SFile.CopyFolder(P("src"), P("dst"));
            Assert.Equal("one", SFile.ReadText(P("dst", "a.txt")));
            Assert.Equal(new byte[] { 1, 2, 3 }, System.IO.File.ReadAllBytes(P("dst", "sub", "deeper", "b.bin")));

            // The third argument appends, so "one" plus " two" reads back as "one two"; the next
            // write without it replaces the content, and a non-ASCII character survives the round
            // trip.
            SFile.WriteText(P("dst", "a.txt"), " two", true);
            Assert.Equal("one two", SFile.ReadText(P("dst", "a.txt")));
            SFile.WriteText(P("dst", "a.txt"), "三");
            Assert.Equal("三", SFile.ReadText(P("dst", "a.txt")));

            var list = SFile.GetFileList(P("dst"));
            // The listing is one level deep: only sub and a.txt appear, the folder first with Type
            // 0 and then the file with Type 1, while deeper/b.bin is not listed.
            Assert.Equal(new byte[] { 0, 1 }, list.Select(f => f.Type));
            Assert.Equal(new[] { P("dst", "sub"), P("dst", "a.txt") }, list.Select(f => f.Path));

            // DeleteTree must still remove the tree when a nested file is read-only.
            System.IO.File.SetAttributes(P("dst", "sub", "deeper", "b.bin"), FileAttributes.ReadOnly);
            SFile.DeleteTree(P("dst"));
            Assert.False(Directory.Exists(P("dst")));
        }

        [Fact]
        public void ExtensionFromContentType()
        {
            Assert.Equal("html", SFile.GetExtName("text/html; charset=utf-8"));
            Assert.Equal("jpg", SFile.GetExtName("image/pjpeg"));
            Assert.Null(SFile.GetExtName("application/x-unknown"));
        }

        /// <summary>
        /// Binding port 0 lets the OS choose a free loopback port, which is read and released.
        /// Tests use it both for servers to bind and as a port where nothing listens.
        /// </summary>
        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void DownloadSavesUnderNameOrDatedFolder()
        {
            int port = FreePort();
            var body = new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0, 255 };
            using (var http = new HttpListener())
            {
                http.Prefixes.Add("http://127.0.0.1:" + port + "/");
                http.Start();
                // Serves exactly three requests in call order, the first two with a Content-Length
                // and the third chunked with no length, so Download is tested on both kinds of
                // body.
                var serving = new Thread(() =>
                {
                    for (int n = 0; n < 3; n++)
                    {
                        var ctx = http.GetContext();
                        ctx.Response.ContentType = "image/png";
                        if (n < 2) ctx.Response.ContentLength64 = body.Length;
                        else ctx.Response.SendChunked = true;
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                        ctx.Response.Close();
                    }
                });
                serving.Start();
                string url = "http://127.0.0.1:" + port + "/pic";

                // With a name given, the file is saved as that name plus the extension derived
                // from image/png, and the relative file name is returned.
                Assert.Equal("logo.png", SFile.Download(url, root + Path.DirectorySeparatorChar, "logo"));
                Assert.Equal(body, System.IO.File.ReadAllBytes(P("logo.png")));

                // Without a name, the returned relative path is a six-digit folder, a two-digit
                // folder and a six-digit file name joined by forward slashes, hence the Split
                // before P.
                string dated = SFile.Download(url, root);
                Assert.Matches(@"^\d{6}/\d{2}/\d{6}\.png$", dated);
                Assert.Equal(body, System.IO.File.ReadAllBytes(P(dated.Split('/'))));

                Assert.Equal("chunked.png", SFile.Download(url, root + Path.DirectorySeparatorChar, "chunked"));
                Assert.Equal(body, System.IO.File.ReadAllBytes(P("chunked.png")));
                // Confirms the server thread handled all three requests and finished within 5
                // seconds.
                Assert.True(serving.Join(5000));
            }
            // The listener is closed and the fresh port has no server, so the failed request must
            // come back as null rather than an exception.
            Assert.Null(SFile.Download("http://127.0.0.1:" + FreePort() + "/none", root));
        }
    }
}
