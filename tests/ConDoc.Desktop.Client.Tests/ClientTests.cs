/*
 * Tests the built desktop client end to end. Each test runs it as a separate process with the link
 * as its only argument, from a private copy of its build output. Tests that edit a document also
 * start the DocumentServer stub and read the link it prints. The tests then check the client's
 * exit code, its Logs/ and Downloads/ folders, and the heartbeat and upload lines that the server
 * writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ConDoc.Desktop.Client.Tests
{
    // Runs the built client as a process, with the link as its one argument, from a copy of its
    // build output so that each test has its own Logs/ and Downloads/. The tests of one class run
    // one at a time, as clients started in the same second share their download.
    public class ClientTests : IDisposable
    {
        /// <summary>
        /// The name of the folder above the test's own build folder, such as Debug. BuildOutput
        /// uses it to find the client and the server built in the same configuration.
        /// </summary>
        private static readonly string _configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        private static readonly string _root = FindRoot();
        /// <summary>
        /// Each test instance gets fresh temporary folders, which Dispose deletes with all their
        /// contents.
        /// </summary>
        private readonly string _clientFolder = Directory.CreateTempSubdirectory().FullName;
        private readonly string _documentFolder = Directory.CreateTempSubdirectory().FullName;
        private readonly StringBuilder _serverOutput = new StringBuilder();
        private Process _server;

        /// <summary>
        /// Copies only the top-level files of the client's build output. Subfolders are not copied,
        /// so Logs/ and Downloads/ start out absent or empty.
        /// </summary>
        public ClientTests()
        {
            foreach (string f in Directory.GetFiles(BuildOutput("src")))
            {
                File.Copy(f, Path.Combine(_clientFolder, Path.GetFileName(f)));
            }
        }

        public void Dispose()
        {
            // The server is set only by EditWithServer, so it is null in the other tests.
            _server?.Kill();
            Directory.Delete(_clientFolder, true);
            Directory.Delete(_documentFolder, true);
        }

        [Fact]
        public void DesktopStartCleansOutdatedFilesAndExits()
        {
            string logs = Directory.CreateDirectory(Path.Combine(_clientFolder, "Logs")).FullName;
            string downloads = Directory.CreateDirectory(Path.Combine(_clientFolder, "Downloads")).FullName;
            // The ages sit on either side of the limits the test expects: 31 and 29 days for logs,
            // and 2 days and 23 hours for downloads.
            string oldLog = MakeFile(logs, "old.txt", DateTime.Now.AddDays(-31));
            string freshLog = MakeFile(logs, "fresh.txt", DateTime.Now.AddDays(-29));
            string oldDownload = MakeFile(downloads, "old.docx", DateTime.Now.AddDays(-2));
            string freshDownload = MakeFile(downloads, "fresh.docx", DateTime.Now.AddHours(-23));

            // With no link argument the client should only clean up, exit with 0, and log "None"
            // as its arguments.
            Assert.Equal(0, RunClient(null));

            Assert.False(File.Exists(oldLog));
            Assert.True(File.Exists(freshLog));
            Assert.False(File.Exists(oldDownload));
            Assert.True(File.Exists(freshDownload));
            Assert.Contains("Received the following args None", ReadLog());
        }

        [Fact]
        public void BadLinkIsLoggedAndLeavesNoDownload()
        {
            // Takes the message from Guid.Parse itself, so the check matches the runtime's wording
            // instead of a fixed text.
            string message = Assert.Throws<FormatException>(() => Guid.Parse("not-a-guid")).Message;

            // The port has no listener, so nothing could answer even if the link were read
            // further.
            Assert.Equal(0, RunClient("condocdesktopclientv1.1.0:not-a-guid&http://127.0.0.1:" + FreePort()));

            Assert.Contains(message, ReadLog());
            Assert.Empty(Directory.GetFiles(Path.Combine(_clientFolder, "Downloads")));
        }

        [Fact]
        public void EditedDocumentIsUploaded()
        {
            string document = EditWithServer("CONDOC_EDITOR_APPEND", "added line");

            Assert.Equal("first text\nadded line\n", File.ReadAllText(document));
            // The client sends status 1 twice: once naming xdg-open and once with an empty
            // processName, which ends the line.
            Assert.Contains("status=1 processName=xdg-open", _serverOutput.ToString());
            Assert.Contains("status=1 processName=" + Environment.NewLine, _serverOutput.ToString());
            Assert.Contains("upload a.txt", _serverOutput.ToString());
        }

        [Fact]
        public void EditedDocumentIsKeptWhenItsUploadIsRefused()
        {
            // Once the document is deleted the server answers 404, so the upload fails and the
            // edited copy must stay in Downloads/.
            EditWithServer("CONDOC_EDITOR_APPEND", "added line", true);

            Assert.DoesNotContain("upload finished", ReadLog());
            Assert.Equal("first text\nadded line\n", File.ReadAllText(Directory.GetFiles(Path.Combine(_clientFolder, "Downloads")).Single()));
        }

        [Fact]
        public void UnchangedDocumentIsNotUploaded()
        {
            string document = EditWithServer("CONDOC_EDITOR_APPEND", "");

            Assert.Equal("first text\n", File.ReadAllText(document));
            // Status 2 with no upload line shows the client saw no change and sent nothing back.
            Assert.Contains("status=2 processName=xdg-open", _serverOutput.ToString());
            Assert.DoesNotContain("upload", _serverOutput.ToString());
        }

        [Fact]
        public void EditorThatNeverLocksTimesOut()
        {
            EditWithServer("CONDOC_EDITOR_NOLOCK", "1");

            Assert.Contains("status=2 processName=Timeout xdg-open", _serverOutput.ToString());
        }

        // Serves one document a.txt holding "first text", runs the client on its link with the stand-in editor
        // registered, and checks that the client ended and, unless the document was removed from the server
        // once it was being edited, left nothing in Downloads/.
        // The server's output is read whole once it has ended.
        private string EditWithServer(string editorVariable, string editorValue, bool removeDocumentWhileEditing = false)
        {
            string document = Path.Combine(_documentFolder, "a.txt");
            File.WriteAllText(document, "first text\n");
            _server = Start(Path.Combine(BuildOutput("stubs/DocumentServer"), "DocumentServer.dll"), new[] { FreePort().ToString(), _documentFolder }, null, true);
            var linkPrinted = new System.Threading.ManualResetEventSlim();
            _server.OutputDataReceived += (sender, e) =>
            {
                lock (_serverOutput) _serverOutput.AppendLine(e.Data);
                // The server prints one line per served file, starting with the file name, so this
                // signals that the link is ready.
                if (e.Data != null && e.Data.StartsWith("a.txt ")) linkPrinted.Set();
                // Deleting the file at the first status 1 heartbeat makes every later request for
                // this token get 404.
                if (removeDocumentWhileEditing && e.Data != null && e.Data.EndsWith("status=1 processName=xdg-open")) File.Delete(document);
            };
            _server.BeginOutputReadLine();
            Assert.True(linkPrinted.Wait(TimeSpan.FromSeconds(30)));
            // The server's first output line is "a.txt <link>", so the second piece after
            // splitting is the link.
            string link = _serverOutput.ToString().Split(' ', '\n')[1];

            string stubs = Path.Combine(_root, "stubs");
            Assert.Equal(0, RunClient(link, new Dictionary<string, string>
            {
                { "XDG_DATA_HOME", stubs },
                { "XDG_CONFIG_HOME", stubs },
                { "PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH") },
                { editorVariable, editorValue },
            }));
            _server.Kill();
            _server.WaitForExit();
            // A removed document keeps its download, so the empty check is skipped in that case.
            if (!removeDocumentWhileEditing) Assert.Empty(Directory.GetFiles(Path.Combine(_clientFolder, "Downloads")));
            return document;
        }

        private int RunClient(string link, Dictionary<string, string> environment = null)
        {
            using (Process client = Start(Path.Combine(_clientFolder, "ConDoc.Desktop.Client.dll"), link == null ? new string[0] : new[] { link }, environment, false))
            {
                // Waits up to 60 seconds; a client still running fails the test rather than
                // returning an exit code.
                Assert.True(client.WaitForExit(60000), "the client did not end");
                return client.ExitCode;
            }
        }

        private static Process Start(string assembly, string[] arguments, Dictionary<string, string> environment, bool redirectOutput)
        {
            // Every assembly runs through dotnet. Only the server's output is redirected, because
            // EditWithServer reads it line by line.
            var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = redirectOutput };
            startInfo.ArgumentList.Add(assembly);
            foreach (string argument in arguments) startInfo.ArgumentList.Add(argument);
            // These entries add to or override the environment inherited from the test process.
            foreach (var variable in environment ?? new Dictionary<string, string>()) startInfo.Environment[variable.Key] = variable.Value;
            return Process.Start(startInfo);
        }

        private string ReadLog()
        {
            // The pattern needs a space in the name, so it skips files like old.txt made by
            // MakeFile. Single requires exactly one such log.
            return File.ReadAllText(Directory.GetFiles(Path.Combine(_clientFolder, "Logs"), "* *.txt").Single());
        }

        private static string MakeFile(string folder, string name, DateTime lastAccess)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, name);
            // Sets the last access time, which is the timestamp the cleanup test ages.
            File.SetLastAccessTime(path, lastAccess);
            return path;
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the system pick an unused port. The port is read and then
            // released for the server or client to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string BuildOutput(string project)
        {
            return Path.Combine(_root, project, "bin", _configuration, "net10.0");
        }

        private static string FindRoot()
        {
            string folder = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "src", "ConDoc.Desktop.Client.csproj"))) folder = Path.GetDirectoryName(folder);
            return folder;
        }
    }
}
