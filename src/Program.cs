/*
 * Entry point of the host process. With -activate or -deactivate as the first argument, it
 * detaches from the console and shows ActivationWindow. Otherwise it treats the arguments as a
 * native messaging launch: it checks the calling extension against CommonConstants.Extensions,
 * reads one length-prefixed message from standard input, passes it to FileAcces.OnMessage, and
 * exits.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;

namespace FileAccessNativeMessaging
{
    using Newtonsoft.Json;

    class Program
    {
        private static Application WindowApplication { get; set; }
        private static Window MainWindow { get; set; }

        /// <summary>
        /// WPF windows need a single-threaded apartment, which the activation path uses.
        /// </summary>
        [STAThread]
        internal static void Main(string[] args)
        {
            if (args.Length != 0)
            {
                // The comparison ignores case, so -Activate also works.
                if (args[0].ToLowerInvariant() == "-activate" || args[0].ToLowerInvariant() == "-deactivate")
                {
                    UnsafeNativeMethods.FreeConsole();
                    var isActivation = args[0].ToLowerInvariant() == "-activate";
                    DoActivate(isActivation);
                }
                else
                {
                    var extension = string.Empty;
                    if (args[0].Contains("chrome-extension"))
                    {
                        extension = args[0].Split(':')[1].Trim('/');
                    }
                    else
                    {
                        extension = args.Length > 1 ? args[1] : string.Empty;
                    }

                    // Runs only when the id is non-empty and listed; any other caller gets no
                    // reply.
                    if (!(string.IsNullOrEmpty(extension) || !CommonConstants.Extensions.Contains(extension)))
                    {
                        var fileAccess = new FileAcces();
                        string message;
                        // One message per process run: after OnMessage returns, Main ends.
                        if ((message = Read()) != null)
                        {
                            try
                            {
                                if (File.Exists("isdebug.txt"))
                                {
                                    // When isdebug.txt exists, the raw request is appended to
                                    // kkm-debug.txt; errors here are ignored.
                                    File.AppendAllText("kkm-debug.txt", message + Environment.NewLine);
                                }

                            }
                            catch (Exception)
                            {
                            }
                            fileAccess.OnMessage(message);
                        }
                    }
                }
            }
        }

        // Do license activation/deactivation.
        private static void DoActivate(bool isActivate = true)
        {
            WindowApplication = new Application();
            // Run blocks until the window closes.
            WindowApplication.Run(MainWindow = new ActivationWindow(isActivate));
        }

        internal static string Read()
        {
            string input;
            using (Stream stdin = Console.OpenStandardInput())
            {
                byte[] bytes = new byte[4];
                // Reads the 4-byte length prefix. BitConverter uses machine byte order, which is
                // little-endian on x86 and x64.
                stdin.Read(bytes, 0, 4);
                int length = BitConverter.ToInt32(bytes, 0);

                using (var reader = new BinaryReader(stdin))
                {
                    // Example: prefix 07 00 00 00 reads the 7 bytes of {"a":1} and decodes them as
                    // UTF-8.
                    input = Encoding.UTF8.GetString(reader.ReadBytes(length));
                }
            }

            return input;
        }
    }
}
