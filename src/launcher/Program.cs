/*
 * Runs the launcher as a single instance. A later launch sends its link, or "show" when it has
 * none, over a named pipe to the running instance and exits. The first launch registers the
 * peldeza: URL scheme for the current user, opens the window and passes each piped message to it
 * on the UI thread.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PeldeZa
{
    internal static class Program
    {
        internal static string DataDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PeldeZa"); }
        }

        internal static byte[] Resource(string name)
        {
            using (var stream = typeof(Program).Assembly.GetManifestResourceStream(name))
            using (var memory = new MemoryStream()) { stream.CopyTo(memory); return memory.ToArray(); }
        }

        [STAThread]
        private static void Main(string[] args)
        {
            var link = args.Length > 0 ? args[0] : null;
            try
            {
                using (var client = new NamedPipeClientStream(".", "PeldeZa", PipeDirection.Out))
                {
                    // This waits at most 300 ms. A TimeoutException means no instance is
                    // listening, so this process goes on as the first one.
                    client.Connect(300);
                    var bytes = Encoding.UTF8.GetBytes(link ?? "show");
                    client.Write(bytes, 0, bytes.Length);
                }
                return;
            }
            catch (TimeoutException) {}
            var server = new NamedPipeServerStream("PeldeZa", PipeDirection.In);
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\peldeza"))
            {
                key.SetValue("URL Protocol", "");
                // Clicking a peldeza: link starts this executable with the link as %1, so the link
                // arrives as args[0].
                key.CreateSubKey(@"shell\open\command").SetValue("", "\"" + Application.ExecutablePath + "\" \"%1\"");
            }
            Application.EnableVisualStyles();
            var form = new LauncherForm(link);
            // The listener starts on Load, once the form has a handle, so BeginInvoke in Listen
            // has a window to post to.
            form.Load += (sender, e) => new Thread(() => Listen(form, server)) { IsBackground = true }.Start();
            Application.Run(form);
        }

        private static void Listen(LauncherForm form, NamedPipeServerStream server)
        {
            while (true)
            {
                server.WaitForConnection();
                // ReadToEnd returns when the sender closes its end. The reader is not disposed,
                // because that would close the server pipe the loop reuses.
                var message = new StreamReader(server).ReadToEnd();
                server.Disconnect();
                form.BeginInvoke(new Action(() => form.Receive(message)));
            }
        }
    }
}
