/*
 * Serves one JSON request from a browser extension per call to OnMessage. The request is parsed,
 * its "method" field selects a file-system operation, and the result or an error goes back through
 * SendMessage as a length-prefixed UTF-8 JSON frame on standard output. Most operations take their
 * target from node._path, while copy and move read src._path and dst._path. Static helpers do the
 * reading, writing, listing, copying, moving and deleting, and most cases turn their exceptions
 * into an {"error": "method => message"} reply through SendErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FileAccessNativeMessaging
{
    using System.Diagnostics;

    /// <summary>
    /// Holds no state: OnMessage is the instance entry point and every helper is static.
    /// </summary>
    class FileAcces
    {
        /// <summary>
        /// Handles one request and writes at most one reply. Empty input, unparsable JSON, or a
        /// missing or empty method produce no reply, and a method name matching no case falls
        /// through the switch silently.
        /// </summary>
        internal void OnMessage(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return;
            }

            JObject jsonrxObj = null;
            try
            {
                jsonrxObj = JObject.Parse(json);
            }
            catch (JsonReaderException)
            {
                return;
            }

            // The lookup of the "method" key ignores case, so "Method" also works. The value is
            // compared without case only for isInstalled; the switch below needs an exact match.
            var method = jsonrxObj?.GetValue("method", StringComparison.InvariantCultureIgnoreCase)?.ToString() ?? string.Empty;
            // Starts as an empty object, so cases that only signal success (node_remove,
            // writeImageToFile, node_moveTo, writeTextFile, makeDirectory, node_copyTo,
            // appendTextFile) reply with {}.
            JObject returnMessage = new JObject();
            if (!string.IsNullOrEmpty(method))
            {
                // isInstalled is answered before any node is read, so a bare
                // {"method":"isInstalled"} gets {"installed":true}.
                if (string.Compare(method, "isInstalled", true) == 0)
                {
                    returnMessage = new JObject(new JProperty("installed", true));
                    SendMessage(returnMessage);
                }
                else
                {
                    // When "node" is absent, nodePath is null. The cast throws if "node" is
                    // present but not an object, and since it sits outside any try, that exception
                    // leaves OnMessage.
                    var nodeObj = (JObject)jsonrxObj["node"];
                    var nodePath = nodeObj?.GetValue("_path")?.ToString();

                    switch (method)
                    {
                        case "node_isWritable":
                            // A missing path answers isWritable:false without an error; only an
                            // existing file or directory is checked for the ReadOnly attribute.
                            if (File.Exists(nodePath) || Directory.Exists(nodePath))
                            {
                                try
                                {
                                    FileAttributes attributes = File.GetAttributes(nodePath);
                                    // Example: attributes ReadOnly|Archive masked with ReadOnly
                                    // leave ReadOnly, so isWritable is false.
                                    bool isReadOnly = (attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
                                    returnMessage = new JObject(new JProperty("isWritable", !isReadOnly));
                                    SendMessage(returnMessage);
                                }
                                catch (Exception ex)
                                {
                                    SendErrorMessage(method, ex.Message);
                                }
                            }
                            else
                            {
                                SendMessage(new JObject(new JProperty("isWritable", false)));
                            }
                            break;
                        case "node_remove":
                            // RemoveNode reports failure as false rather than throwing, so this
                            // error text carries only the path and not an exception message.
                            if (RemoveNode(nodePath))
                            {
                                SendMessage(returnMessage);
                            }
                            else
                            {
                                SendErrorMessage(method, $"Cannot remove {nodePath}");
                            }

                            break;
                        case "getLogicalDrives":
                            try
                            {
                                // Serialized as a JSON array of root strings, for example
                                // ["C:\\","D:\\"] on Windows.
                                var result = JArray.FromObject(Directory.GetLogicalDrives());
                                returnMessage = new JObject(new JProperty("nodes", result));
                                SendMessage(returnMessage);
                            }
                            catch (Exception ex)
                            {
                                SendErrorMessage(method, ex.Message);
                            }

                            break;
                        case "node_isDir":
                            try
                            {
                                // File.GetAttributes also works on directories but throws for a
                                // missing path, so a nonexistent node gets an error reply rather
                                // than isDir:false.
                                var isDir = (File.GetAttributes(nodePath) & FileAttributes.Directory) ==
                                            FileAttributes.Directory;
                                returnMessage = new JObject(new JProperty("isDir", isDir));
                                SendMessage(returnMessage);
                            }
                            catch (Exception ex)
                            {
                                SendErrorMessage(method, ex.Message);
                            }

                            break;
                        case "writeImageToFile":
                            // imageData must carry image, encoding and mimeType values; these
                            // lookups sit outside the try block below.
                            var imgData = (JObject)jsonrxObj["imageData"];
                            var imgValue = imgData.GetValue("image").ToString();
                            var imgEncoding = imgData.GetValue("encoding").ToString();
                            var imgMimeType = imgData.GetValue("mimeType").ToString();
                            // Only base64 is accepted, compared without regard to case.
                            if (string.Compare(imgEncoding, "base64", true) != 0)
                            {
                                SendErrorMessage(method, $"Unsupported encoding {imgEncoding}");
                            }
                            else
                            {
                                string ext;
                                // MIME types must match exactly; image/jpg and image/jpeg both map
                                // to .jpg.
                                switch (imgMimeType)
                                {
                                    case "image/png":
                                        ext = ".png";
                                        break;
                                    case "image/jpg":
                                    case "image/jpeg":
                                        ext = ".jpg";
                                        break;
                                    default:
                                        SendErrorMessage(method, $"Unsupported MIME type {imgMimeType}");
                                        // Returns rather than breaks because ext would be
                                        // unassigned after the switch; the error reply has already
                                        // been sent.
                                        return;
                                }

                                try
                                {
                                    // Forces the extension to match the MIME type: C:\out\pic.bmp
                                    // with image/png becomes C:\out\pic.png. The comparison is
                                    // case-sensitive, so .PNG is also rewritten to .png.
                                    if (ext != Path.GetExtension(nodePath))
                                    {
                                        nodePath = Path.ChangeExtension(nodePath, ext);
                                    }
                                    // Overwrites an existing file. Unlike WriteTextFile, it does
                                    // not create the parent directory; that failure and invalid
                                    // base64 (FormatException) both come back as error replies.
                                    File.WriteAllBytes(nodePath, Convert.FromBase64String(imgValue));
                                    SendMessage(returnMessage);
                                }
                                catch (Exception ex)
                                {
                                    SendErrorMessage(method, ex.Message);
                                }
                            }


                            break;
                        case "node_moveTo":
                            try
                            {
                                // Source and destination come from top-level src and dst objects,
                                // not from node.
                                var srcObj = (JObject)jsonrxObj["src"];
                                var dstObj = (JObject)jsonrxObj["dst"];
                                var mvSrcPath = srcObj?.GetValue("_path")?.ToString();
                                var mvDstPath = dstObj?.GetValue("_path")?.ToString();

                                MoveNode(mvSrcPath, mvDstPath);
                                SendMessage(returnMessage);
                            }
                            catch (Exception ex)
                            {
                                SendErrorMessage(method, ex.Message);
                            }

                            break;
                        case "node_isReadable":
                            // Only files count as readable: a directory path answers false, and no
                            // permission check is made.
                            returnMessage = new JObject(new JProperty("isReadable", File.Exists(nodePath)));
                            SendMessage(returnMessage);
                            break;
                        case "getNodesInDir":
                            try
                            {
                                // The literal filter ":is_dir" limits the listing to directories.
                                // Any other value, or none, returns directories followed by files.
                                var filter = jsonrxObj.GetValue("filter")?.ToString();
                                var nodeResult = GetChildren(nodePath, filter);
                                returnMessage = new JObject(new JProperty("nodes", nodeResult));
                                SendMessage(returnMessage);
                            }
                            catch (Exception ex)
                            {
                                SendErrorMessage(method, ex.Message);
                            }

                            break;
                        case "getDefaultDir":
                            try
                            {
                                var dirName = jsonrxObj.GetValue("name")?.ToString();
                                // An unknown or missing name yields an empty string, which is
                                // still sent as a normal reply.
                                var dirPath = GetDefaultDir(dirName);
                                // The reply has the request's shape, {"node":{"_path":...}}, so
                                // the path can be sent back as a node in later requests.
                                var preferencesObject = new JObject(new JProperty("node", new JObject(new JProperty("_path", dirPath))));
                                SendMessage(preferencesObject);
                            }
                            catch (Exception ex)
                            {
                                SendErrorMessage(method, ex.Message);
                            }

                            break;
                        case "readTextFile":
                            try
                            {
                                // A missing file surfaces as FileNotFoundException and becomes an
                                // error reply.
                                var loadedText = ReadTextFile(nodePath);
                                returnMessage = new JObject(new JProperty("data", loadedText));
                                SendMessage(returnMessage);
                            }
                            catch (Exception ex)
                            {
                                SendErrorMessage(method, ex.Message);
                            }

                            break;
                        case "writeTextFile":
                            try
                            {
                                // JToken.ToString returns a string value as is, but a number or
                                // object as its JSON text. A missing data field throws inside the
                                // try and comes back as an error reply.
                                var data = jsonrxObj.GetValue("data").ToString();
                                WriteTextFile(nodePath, data);
                                SendMessage(returnMessage);
                            }
                            catch (Exception ex)
                            {
                                SendErrorMessage(method, ex.Message);
                            }

                            break;
                        case "makeDirectory":
                            try
                            {
                                // CreateDirectory also creates missing parents and succeeds if the
                                // directory already exists.
                                Directory.CreateDirectory(nodePath);
                                SendMessage(returnMessage);
                            }
                            catch (Exception ex)
                            {
                                SendErrorMessage(method, ex.Message);
                            }

                            break;
                        case "node_copyTo":
                            try
                            {
                                var srcObj = (JObject)jsonrxObj["src"];
                                var dstObj = (JObject)jsonrxObj["dst"];
                                var cpSrcPath = srcObj?.GetValue("_path")?.ToString();
                                var cpDstPath = dstObj?.GetValue("_path")?.ToString();

                                CopyNode(cpSrcPath, cpDstPath);
                                SendMessage(returnMessage);
                            }
                            catch (Exception ex)
                            {
                                SendErrorMessage(method, ex.Message);
                            }

                            break;
                        case "appendTextFile":
                            try
                            {
                                var data = jsonrxObj.GetValue("data").ToString();
                                // Same as writeTextFile, but opens the file in append mode and
                                // creates it if absent.
                                WriteTextFile(nodePath, data, true);
                                SendMessage(returnMessage);
                            }
                            catch (Exception ex)
                            {
                                SendErrorMessage(method, ex.Message);
                            }

                            break;
                        case "node_exists":
                            // Unlike node_isReadable, this counts directories. A null path gives
                            // false rather than an exception.
                            bool exists = Directory.Exists(nodePath) || File.Exists(nodePath);
                            returnMessage = new JObject(new JProperty("exists", exists));
                            SendMessage(returnMessage);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Helper function: to avoid using a very long case-block in default save dir message
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private static string GetDefaultDir(string name)
        {
            // Names matching no case, including null, leave the empty string.
            var dir = "";
            switch (name)
            {
                case "downpath":
                    dir = RegistrySettings.FolderDownloads;
                    break;
                case "datapath":
                    dir = RegistrySettings.FolderDatasources;
                    break;
                case "logpath":
                    dir = RegistrySettings.FolderLogs;
                    break;
                case "savepath":
                    dir = RegistrySettings.FolderMacros;
                    break;
            }

            return dir;
        }

        /// <summary>
        /// Helper function to send json message to browser
        /// </summary>
        /// <param name="json">Message to send</param>
        private static void SendMessage(JObject json)
        {
            // Debug tracing: when isdebug.txt exists in the working directory, each outgoing frame
            // is appended to SendMessage.txt. Any failure here is swallowed, so it cannot prevent
            // the reply.
            try
            {
                if (File.Exists("isdebug.txt"))
                {
                    File.AppendAllText("SendMessage.txt", json.ToString(Formatting.None) + Environment.NewLine);
                }
            }
            catch
            {

            }

            // Frames follow the native messaging format: a 4-byte little-endian length, then that
            // many UTF-8 bytes. Example: a 300-byte body is prefixed 2C 01 00 00.
            var output = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
            using (var stdout = Console.OpenStandardOutput())
            {
                // The bytes are built by shifting rather than with BitConverter, so the order is
                // little-endian on any machine.
                stdout.WriteByte((byte)((output.Length >> 0) & 0xFF));
                stdout.WriteByte((byte)((output.Length >> 8) & 0xFF));
                stdout.WriteByte((byte)((output.Length >> 16) & 0xFF));
                stdout.WriteByte((byte)((output.Length >> 24) & 0xFF));
                stdout.Write(output, 0, output.Length);
                // Flush pushes the whole frame out before the stream is disposed.
                stdout.Flush();
            }
        }


        /// <summary>
        /// Calls are removed from builds without the DEBUG symbol. Each call appends a line with a
        /// timestamp and process id to a log under RegistrySettings.FolderLogs, and any error is
        /// swallowed.
        /// </summary>
        [Conditional("DEBUG")]
        internal static void Log(string message)
        {
            try
            {
                using (var logWriter =
                    new StreamWriter(Path.Combine(RegistrySettings.FolderLogs, "FileAccessNativeMessaging.log"), true, Encoding.UTF8))
                {
                    var fullMessage = $"{DateTime.Now} PID:{Process.GetCurrentProcess().Id} {message}";
                    logWriter.WriteLine(fullMessage);
                    logWriter.Close();
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Every error reply is an object with the single key "error".
        /// </summary>
        private static void SendErrorMessage(string message)
        {
            SendMessage(new JObject(new JProperty("error", message)));
        }

        /// <summary>
        /// Prefixes the method name, for example "readTextFile =&gt; Could not find file ...".
        /// </summary>
        private static void SendErrorMessage(string method, string message)
        {
            SendErrorMessage($"{method} => {message}");
        }

        /// <summary>
        /// Decodes as UTF-8, but a byte-order mark in the file overrides that, because BOM
        /// detection is enabled.
        /// </summary>
        private static string ReadTextFile(string fullPath)
        {
            string fileContent;
            using (var fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
            using (var sr = new StreamReader(fs, Encoding.UTF8, true))
            {
                fileContent = sr.ReadToEnd();
            }

            return fileContent;
        }

        /// <summary>
        /// Serialized by JArray.FromObject in GetChildren. The JsonProperty attributes put _path
        /// and _is_dir_int into the output even though the properties are internal, and _is_dir_int
        /// is written as a JSON boolean.
        /// </summary>
        class MacroNode
        {
            [JsonProperty("_path")]
            internal string Path { get; set; }
            [JsonProperty("_is_dir_int")]
            internal bool IsDir { get; set; }
            internal MacroNode(string fullPath, bool isDir)
            {
                Path = fullPath;
                IsDir = isDir;
            }
        }

        /// <summary>
        /// Lists only the direct children of root and skips entries marked Hidden or System.
        /// Directories come first, then files, e.g.
        /// [{"_path":"C:\\m\\sub","_is_dir_int":true},{"_path":"C:\\m\\a.txt","_is_dir_int":false}].
        /// </summary>
        private static JArray GetChildren(string root, string filter)
        {
            var ret = new List<MacroNode>();
            DirectoryInfo d = new DirectoryInfo(root);
            var directories = d.GetDirectories().Where(f => (f.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0);
            foreach (var dr in directories)
            {
                ret.Add(new MacroNode(dr.FullName, true));
            }

            if (filter != ":is_dir")
            {
                // The "*" pattern matches every file. The mask test keeps an entry only when both
                // the Hidden and System bits are clear.
                var files = d.GetFiles("*").Where(f => (f.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0);
                foreach (var fl in files)
                {
                    ret.Add(new MacroNode(fl.FullName, false));
                }
            }

            return JArray.FromObject(ret);
        }

        /// <summary>
        /// Creates the parent directory first, so writes into new folders succeed; with append
        /// false the file is truncated. With Encoding.UTF8, StreamWriter writes a byte-order mark
        /// when the file starts empty.
        /// </summary>
        private static void WriteTextFile(string path, string data, bool append = false)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var fs = new StreamWriter(path, append, Encoding.UTF8))
            {
                fs.Write(data);
            }
        }

        /// <summary>
        /// For a directory, recreates the tree under targetPath and overwrites files of the same
        /// name. For a file, creates the target's parent folder, then copies with overwrite.
        /// Example: D:\a holding x.txt and sub\y.txt copied to E:\b gives E:\b\x.txt and
        /// E:\b\sub\y.txt.
        /// </summary>
        private static void CopyNode(string sourcePath, string targetPath)
        {
            if ((File.GetAttributes(sourcePath) & FileAttributes.Directory) == FileAttributes.Directory)
            {
                Directory.CreateDirectory(targetPath);

                if (Directory.Exists(sourcePath))
                {
                    string[] files = Directory.GetFiles(sourcePath);
                    foreach (string s in files)
                    {
                        var fileName = Path.GetFileName(s);
                        var destFile = Path.Combine(targetPath, fileName);
                        File.Copy(s, destFile, true);
                    }

                    foreach (string d in Directory.GetDirectories(sourcePath))
                    {
                        // Each subdirectory keeps its own name under the target.
                        CopyNode(d, Path.Combine(targetPath, Path.GetFileName(d)));
                    }
                }
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                File.Copy(sourcePath, targetPath, true);
            }
        }

        /// <summary>
        /// Directories move in one Directory.Move call, which fails if the destination exists. For
        /// files, the destination parent is created first, and File.Move fails if the destination
        /// file already exists.
        /// </summary>
        private static void MoveNode(string sourcePath, string targetPath)
        {
            if ((File.GetAttributes(sourcePath) & FileAttributes.Directory) == FileAttributes.Directory)
            {
                Directory.Move(sourcePath, targetPath);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                File.Move(sourcePath, targetPath);
            }
        }

        /// <summary>
        /// Returns false instead of throwing when the attributes cannot be read (for example, a
        /// missing or null path), when the node is read-only, or when deletion fails. Directories
        /// are deleted with all their contents.
        /// </summary>
        private static bool RemoveNode(string path)
        {
            FileAttributes attributes;
            try
            {
                attributes = File.GetAttributes(path);
            }
            catch
            {
                return false;
            }

            bool isReadonly = (attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
            // A read-only node is refused; its attribute is never cleared.
            if (isReadonly)
            {
                return false;
            }

            if (File.Exists(path))
            {
                try
                {
                    new FileInfo(path).Delete();
                }
                catch
                {
                    return false;
                }

            }
            else if (Directory.Exists(path))
            {
                try
                {
                    new DirectoryInfo(path).Delete(true);
                }
                catch
                {
                    return false;
                }

            }

            return true;
        }

    }
}
