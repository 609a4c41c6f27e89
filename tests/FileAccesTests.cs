/*
 * Drives the native-messaging host end to end. Each test builds a JSON message, hands it to a new
 * FileAcces.OnMessage and decodes the length-prefixed reply that the host writes to standard
 * output. The reply is captured by pointing file descriptor 1 at a temporary file through libc
 * dup/dup2, so these tests need a platform where libc loads. Every test gets its own random folder
 * under the temp path, made in the constructor and removed recursively in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FileAccessNativeMessaging.Tests
{
    /// <summary>
    /// The host's jobs, each through FileAcces.OnMessage as Program.Main calls it, on files in a
    /// temporary folder; the replies are read back from standard output.
    /// </summary>
    public class FileAccesTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a fresh, uniquely named
        /// folder.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public FileAccesTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public void SaysItIsInstalled()
        {
            // Sent as a raw JSON string rather than through the anonymous-object overload.
            Assert.True((bool)Send("{\"method\":\"isInstalled\"}")["installed"]);
        }

        [Fact]
        public void LooksAtFilesAndFolders()
        {
            var folder = Directory.CreateDirectory(Path.Combine(root, "sub")).FullName;
            var file = Path.Combine(root, "a.txt");
            File.WriteAllText(file, "x");

            Assert.True((bool)Call("node_exists", folder)["exists"]);
            Assert.False((bool)Call("node_exists", Path.Combine(root, "none"))["exists"]);
            Assert.True((bool)Call("node_isDir", folder)["isDir"]);
            Assert.False((bool)Call("node_isDir", file)["isDir"]);
            Assert.True((bool)Call("node_isReadable", file)["isReadable"]);
            Assert.True((bool)Call("node_isWritable", file)["isWritable"]);
            Assert.True((bool)Call("node_isWritable", folder)["isWritable"]);
            Assert.False((bool)Call("node_isWritable", Path.Combine(root, "none"))["isWritable"]);
            // Root holds exactly "sub" and "a.txt" at this point, so the unfiltered listing has 2
            // nodes.
            Assert.Equal(2, Call("getNodesInDir", root)["nodes"].Count());
            // The ":is_dir" filter is expected to keep only folders; the single node left carries
            // its full path and an _is_dir_int that reads as true.
            var folders = Send(new { method = "getNodesInDir", node = new { _path = root }, filter = ":is_dir" })["nodes"];
            Assert.Equal(folder, (string)folders.Single()["_path"]);
            Assert.True((bool)folders.Single()["_is_dir_int"]);
            Assert.NotEmpty(Send(new { method = "getLogicalDrives" })["nodes"]);
        }

        [Fact]
        public void WritesAppendsAndReadsText()
        {
            var file = Path.Combine(root, "new", "t.txt");
            // The parent folder "new" does not exist yet, so the write is expected to create it
            // and answer with an empty object; the non-ASCII character checks that text survives
            // the round trip.
            Assert.Empty(Send(new { method = "writeTextFile", node = new { _path = file }, data = "h\u00e9llo" }));
            Assert.Empty(Send(new { method = "appendTextFile", node = new { _path = file }, data = " world" }));
            Assert.Equal("h\u00e9llo world", (string)Call("readTextFile", file)["data"]);
        }

        [Fact]
        public void MakesCopiesMovesAndRemoves()
        {
            var folder = Path.Combine(root, "made");
            Assert.Empty(Call("makeDirectory", folder));
            var file = Path.Combine(folder, "a.txt");
            File.WriteAllText(file, "x");
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "inner")).FullName, "b.txt"), "y");
            var copy = Path.Combine(root, "copy", "a.txt");
            // The destination folder "copy" is missing too, so the copy must create it.
            Assert.Empty(Send(new { method = "node_copyTo", src = new { _path = file }, dst = new { _path = copy } }));
            var tree = Path.Combine(root, "tree");
            // Copying a folder is checked to be recursive through the nested inner/b.txt.
            Assert.Empty(Send(new { method = "node_copyTo", src = new { _path = folder }, dst = new { _path = tree } }));
            Assert.Equal("y", File.ReadAllText(Path.Combine(tree, "inner", "b.txt")));
            var moved = Path.Combine(root, "moved");
            Assert.Empty(Send(new { method = "node_moveTo", src = new { _path = folder }, dst = new { _path = moved } }));
            Assert.True(File.Exists(Path.Combine(moved, "a.txt")));
            // After the move the original folder is gone, so removing "moved" leaves no trace of
            // either.
            Assert.Empty(Call("node_remove", moved));

            // The earlier file copy must outlive the move and removal of its source.
            Assert.Equal("x", File.ReadAllText(copy));
            Assert.False(Directory.Exists(folder) || Directory.Exists(moved));
        }

        [Fact]
        public void SavesScreenshotUnderItsTypesExtension()
        {
            var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
            // The path says .jpg but the MIME type is image/png; the file is expected under
            // shot.png with the decoded bytes unchanged.
            Assert.Empty(Image(Path.Combine(root, "shot.jpg"), Convert.ToBase64String(png), "base64", "image/png"));
            Assert.Equal(png, File.ReadAllBytes(Path.Combine(root, "shot.png")));
        }

        [Fact]
        public void TellsDefaultFoldersUnderDocuments()
        {
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            var folders = new Dictionary<string, string>
            {
                { "downpath", "Downloads" }, { "datapath", "DataSources" }, { "logpath", "Logs" }, { "savepath", "Macros" }
            };
            foreach (var pair in folders)
            {
                var path = (string)Send(new { method = "getDefaultDir", name = pair.Key })["node"]["_path"];
                Assert.StartsWith(documents, path);
                Assert.Equal(pair.Value, Path.GetFileName(path));
            }
        }

        [Fact]
        public void RejectsOtherImageEncodingsAndTypes()
        {
            var image = Path.Combine(root, "shot.png");
            // Errors come back as the method name, " => " and a message.
            Assert.Equal("writeImageToFile => Unsupported encoding hex", (string)Image(image, "00", "hex", "image/png")["error"]);
            Assert.Equal("writeImageToFile => Unsupported MIME type image/gif", (string)Image(image, "AA==", "base64", "image/gif")["error"]);
            // For invalid base64 only the prefix is checked, not the decoder's message.
            Assert.StartsWith("writeImageToFile => ", (string)Image(image, "not base64", "base64", "image/png")["error"]);
            // None of the three rejected writes may leave a file behind.
            Assert.False(File.Exists(image));
        }

        [Fact]
        public void AnswersErrorsForMissingAndReadOnlyFiles()
        {
            var missing = Path.Combine(root, "none.txt");
            Assert.StartsWith("readTextFile => ", (string)Call("readTextFile", missing)["error"]);
            Assert.Equal($"node_remove => Cannot remove {missing}", (string)Call("node_remove", missing)["error"]);

            var locked = Path.Combine(root, "locked.txt");
            File.WriteAllText(locked, "x");
            // The read-only attribute must make removal fail while the file stays in place.
            File.SetAttributes(locked, FileAttributes.ReadOnly);
            Assert.Equal($"node_remove => Cannot remove {locked}", (string)Call("node_remove", locked)["error"]);
            Assert.True(File.Exists(locked));
        }

        [Fact]
        public void IgnoresTextThatIsNotJson()
        {
            // Text that does not parse yields no reply bytes, which Send turns into null.
            Assert.Null(Send("not json"));
        }

        private JObject Call(string method, string path)
        {
            // The anonymous object serializes to {"method":…,"node":{"_path":…}}, the shape shared
            // by the single-node methods.
            return Send(new { method, node = new { _path = path } });
        }

        private JObject Image(string path, string image, string encoding, string mimeType)
        {
            return Send(new { method = "writeImageToFile", node = new { _path = path }, imageData = new { image, encoding, mimeType } });
        }

        private JObject Send(object message)
        {
            return Send(JsonConvert.SerializeObject(message));
        }

        /// <summary>
        /// Points file descriptor 1 at a temporary file while the host answers the message.
        /// </summary>
        /// <returns>The reply, or null when the host wrote none.</returns>
        private static JObject Send(string json)
        {
            // GetTempFileName creates an empty file; FileMode.Create then opens it truncated for
            // the host's output.
            var replyPath = Path.GetTempFileName();
            try
            {
                using (var reply = new FileStream(replyPath, FileMode.Create))
                {
                    // Keeps a duplicate of the real standard output so it can be put back
                    // afterwards.
                    var saved = dup(1);
                    // After this, anything the host writes to descriptor 1 lands in the reply
                    // file.
                    dup2(reply.SafeFileHandle.DangerousGetHandle().ToInt32(), 1);
                    try
                    {
                        new FileAcces().OnMessage(json);
                    }
                    finally
                    {
                        // Restored in finally so a throwing OnMessage cannot leave standard output
                        // redirected; the saved duplicate is then closed so no descriptor leaks.
                        dup2(saved, 1);
                        close(saved);
                    }
                }

                // Read only after the using block has closed the stream, so all written bytes are
                // in the file.
                var bytes = File.ReadAllBytes(replyPath);
                if (bytes.Length == 0)
                {
                    return null;
                }

                // The first four bytes hold the length of the JSON that follows, in native byte
                // order; for a reply of {} the file is 6 bytes and the prefix reads 2.
                Assert.Equal(bytes.Length - 4, BitConverter.ToInt32(bytes, 0));
                return JObject.Parse(Encoding.UTF8.GetString(bytes, 4, bytes.Length - 4));
            }
            finally
            {
                // The temporary file is deleted even when an assertion above fails.
                File.Delete(replyPath);
            }
        }

        /// <summary>
        /// These P/Invoke declarations resolve against the C library at run time.
        /// </summary>
        [DllImport("libc")]
        private static extern int dup(int fd);

        [DllImport("libc")]
        private static extern int dup2(int oldFd, int newFd);

        [DllImport("libc")]
        private static extern int close(int fd);
    }
}
