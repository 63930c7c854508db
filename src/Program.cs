/*
 * Downloads one document from a server, opens it in the program the operating system associates
 * with its file type, and uploads it again if the editor changed it. The first argument carries a
 * token GUID and a server address. Main runs the whole flow in order and blocks on each async HTTP
 * helper through Task.Run with Wait or Result. The helpers share static state that Main sets
 * first: the HttpClient base address, the token and the local file path. Old log and download
 * files are purged at start, and heartbeats are posted while the file stays locked by the editor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace ConDoc.Desktop.Client
{
    /// <summary>
    /// All members are static, so Main must assign _logFileLocation, the client base address and
    /// _editingFileLocation before the helpers that read them run.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Both subfolders are created beside the executable, not in a user profile folder.
        /// </summary>
        private static string _downloadSubFolder = "Downloads";
        private static string _logSubFolder = "Logs";

        public static void Main(string[] args)
        {
            try
            {
                // The Logs and Downloads folders are placed relative to this directory.
                string assemblyLocation = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

                string logFolder = System.IO.Path.Combine(assemblyLocation, _logSubFolder);
                if (!System.IO.Directory.Exists(logFolder))
                {
                    System.IO.Directory.CreateDirectory(logFolder);
                }
                // Each run gets its own log file, named from its local start time to the second.
                // WriteLog appends to this path, so no WriteLog call may come before this line.
                _logFileLocation = System.IO.Path.Combine(logFolder, DateTime.Now.ToString("yyyyMMdd HHmmss") + ".txt");


                string[] logFiles = System.IO.Directory.GetFiles(logFolder);
                DateTime earliestDate = DateTime.Now.AddDays(-30);
                bool logCleaned = false;
                foreach (string f in logFiles)
                {
                    FileInfo fileInfo = new FileInfo(f);
                    // Age is judged by last access time, not creation time. A file that cannot be
                    // deleted is silently skipped.
                    if (fileInfo.LastAccessTime < earliestDate)
                    {
                        try
                        {
                            fileInfo.Delete();
                            if (logCleaned == false)
                            {
                                // The message is written once, after the first successful
                                // deletion, into the new log file.
                                WriteLog("Cleaning outdated log files");
                                logCleaned = true;
                            }
                        }
                        catch
                        {
                           
                        }
                    }
                }




                string downloadFolder = System.IO.Path.Combine(assemblyLocation, _downloadSubFolder);
                if (!System.IO.Directory.Exists(downloadFolder))
                {
                    System.IO.Directory.CreateDirectory(downloadFolder);
                }

                string[] downloadFiles = System.IO.Directory.GetFiles(downloadFolder);
                // Downloaded copies expire after one day. This clears files left behind when an
                // earlier upload failed and the copy was kept.
                DateTime expiredDate = DateTime.Now.AddDays(-1);
                foreach (string f in downloadFiles)
                {
                    FileInfo fileInfo = new FileInfo(f);
                    if (fileInfo.LastAccessTime < expiredDate)
                    {
                        try
                        {
                            fileInfo.Delete();
                            WriteLog("Deleted expired download file " + fileInfo.Name);

                        }
                        catch
                        {

                        }
                    }
                }



                string argList = "None";
                if (args.Any())
                {
                    argList = string.Empty;
                    int ctr = 1;
                    foreach (var arg in args)
                    {
                        // For the arguments "a" and "b" this builds " 1:a 2:b".
                        argList += string.Format(" {0}:{1}", ctr, arg);
                        ctr += 1;
                    }
                }
                WriteLog("Received the following args " + argList);
                
                //if 0 args then program is called directly from desktop.
                if (!args.Any() || args[0] == ("condocdesktopclient" + _currentVersion + ":") || string.IsNullOrEmpty(args[0]))
                {
                    // This run ends with exit code 0 and without any server call when there is no
                    // argument, an empty one, or only the scheme prefix.
                    client.Dispose();
                    Environment.Exit(0);
                }

                    if(args.Any())
                    {
                    
                    // Only the first argument is used. After the prefix is removed it must look
                    // like "guid&endpoint". Any other part count leaves _tokenGuid empty and
                    // _endpoint null, so the Uri constructor below throws into the catch. A
                    // malformed GUID makes Guid.Parse throw in the same way.
                    args[0] = args[0].Replace("condocdesktopclient" + _currentVersion + ":", ""); 
                    var parameters = args[0].Split('&').ToList();
                    if (parameters.Count == 2)
                    {
                        _tokenGuid = Guid.Parse(parameters[0]);
                        _endpoint = parameters[1];
                    }
                }
                



                // Every helper builds its URL from this base address, so it must be set before the
                // first request.
                client.BaseAddress = new Uri(_endpoint);
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // Result blocks until the request finishes. A non-OK response arrives in the catch
                // below wrapped in an AggregateException.
                string fileType = Task.Run(async () => await GetDocumentExtension(_tokenGuid)).Result;
                WriteLog("file extension is: " + fileType);
                // GetFileName keeps only the last path segment of the server's reply. With a start
                // time of 09:30:15 and a reply of "docx", the name becomes
                // ConDocEditFile34215.docx.
                _localFileName = _localFileName + "." + System.IO.Path.GetFileName(fileType);
                



                WriteLog("sending first ❤️");
                // SendHeartbeat logs its own failures and does not rethrow, so a failed first
                // heartbeat does not stop the run.
                Task.Run(async () => await SendHeartbeat(_tokenGuid)).Wait();
                

               
                string filename = System.IO.Path.Combine(downloadFolder, _localFileName);
                _editingFileLocation = filename;
                WriteLog("file location: "+  _editingFileLocation);
                // An earlier file with the same name is removed first. File.OpenWrite in
                // DownloadFile does not truncate, so a longer old file would otherwise keep
                // trailing bytes.
                if(System.IO.File.Exists(filename)) System.IO.File.Delete(filename);



                WriteLog("downloading document");
                Task.Run(async () => await DownloadFile(_tokenGuid)).Wait();
                WriteLog("document downloaded");



                // With UseShellExecute the document path itself is started, and the operating
                // system picks the associated program.
                proc = new Process
                {
                    StartInfo = new ProcessStartInfo(filename) { UseShellExecute = true, Arguments = _localFileName },

                };
                bool processStarted = proc.Start();
                

                // Start returns false when no new process was created, for example when the file
                // went to an already running instance. The process name is then empty.
                string processName = processStarted ? proc.ProcessName : string.Empty;
                WriteLog("Process started " + processName);
                Task.Run(async () => await SendStatusUpdate(_tokenGuid, processName, DocumentClientTokenStatusEnum.Editing)).Wait();
                

                FileInfo fInfo = new FileInfo(filename);

                DateTime processCreatedTimeout = DateTime.Now;


                // This timestamp, taken right after the download, is the baseline for deciding
                // later whether the file was saved.
                DateTime lastWrite = fInfo.LastWriteTime;

                // The match is exact and case-sensitive against ProcessName, which has no ".exe".
                // The throw reaches the catch, which posts a second status carrying the message
                // "Trash Editor".
                if (_trashEditors.Contains(processName))
                {
                    WriteLog("process was a trash editor");
                    Task.Run(async () => await SendStatusUpdate(_tokenGuid, processName, DocumentClientTokenStatusEnum.OpenedWithUnsupportedClient)).Wait();
                    throw new Exception("Trash Editor");

                }

                //wait until the editor has locked the file - 30 sec timeout
                bool wait = true;
                while (wait)
                {
                    // The 30 seconds count from just after the status update, not from the process
                    // start.
                    if (DateTime.Now - processCreatedTimeout > TimeSpan.FromSeconds(30))
                    {
                        WriteLog("editor took too long to lock");
                        Task.Run(async () => await SendStatusUpdate(_tokenGuid, "Timeout "+processName, DocumentClientTokenStatusEnum.FinishedNoChanges)).Wait();
                        
                        throw new Exception("Took too long");
                    }


                    if (IsFileLocked(fInfo))
                    {
                        wait = false;
                        WriteLog("Initial file lock registered.  Waiting for user to complete editing");
                    }
                    else
                    {
                        // At 500 ms per poll, the editor gets about 60 checks to take its lock.
                        System.Threading.Thread.Sleep(500);
                    }
                }



                //  keep track of next cycle time
                DateTime nextHeartbeatTime = DateTime.Now.AddDays(-1); 



                //wait until the editor has released lock on file
                bool keepWaiting = true;
                while (keepWaiting)
                {
                    // nextHeartbeatTime starts a day in the past, so the first pass sends a
                    // heartbeat at once. After that one is sent every _heartbeatCycleTime ms,
                    // which is 30 s.
                    if (nextHeartbeatTime < DateTime.Now)
                    {
                        System.Diagnostics.Debug.WriteLine("Sended heartbeat to ConDoc...");
                        WriteLog("❤️❤️❤️");
                        Task.Run(async () => await SendHeartbeat(_tokenGuid)).Wait();
                        nextHeartbeatTime = DateTime.Now.AddMilliseconds(_heartbeatCycleTime);
                    }


                    // An unlock only counts if it still holds 500 ms later. This covers editors
                    // that release and quickly reacquire the file while saving.
                    if (!IsFileLocked(fInfo))
                    {
                        WriteLog("File is unlocked");
                        Thread.Sleep(500);
                        if (!IsFileLocked(fInfo))
                        {
                            keepWaiting = false;
                        }
                        else
                        {
                            WriteLog("File relocked (Spasm Check)");
                        }
                    }
                    // With the one-second pause, each cycle takes about 1 to 1.5 s, so heartbeats
                    // are at most that late.
                    System.Threading.Thread.Sleep(1000);

                }


                // FileInfo caches attributes from its first read. Without Refresh, LastWriteTime
                // would still show the pre-editing value and no upload would happen.
                fInfo.Refresh();
                DateTime lastWriteAfterEditing = fInfo.LastWriteTime;

                // Only a strictly newer write time triggers an upload. A save without content
                // changes still counts as a change.
                if (lastWrite < lastWriteAfterEditing)
                {
                    //update file in ConDoc

                    WriteLog("uploading file");
                    // The flag is reset only after UploadFile succeeds. If the upload throws, it
                    // stays true and the finally block keeps the local copy.
                    _uploadPending = true;
                    Task.Run(async () => await UploadFile(_tokenGuid, _editingFileLocation)).Wait();
                    _uploadPending = false;
                    WriteLog("upload finished");
                }
                else
                {
                    //update status in ConDoc
                    WriteLog("No changes registered");
                    Task.Run(async () => await SendStatusUpdate(_tokenGuid, processName, DocumentClientTokenStatusEnum.FinishedNoChanges)).Wait();
                }

            }
            catch (Exception x)
            {
                // For failures thrown through Wait or Result, this is the AggregateException
                // message, not the inner one.
                WriteLog(x.Message);
                try
                {
                    // A failure of this last status post is swallowed so the finally block still
                    // runs.
                    Task.Run(async () => await SendStatusUpdate(_tokenGuid, x.Message, DocumentClientTokenStatusEnum.FinishedNoChanges)).Wait();
                }
                catch
                {

                }
            }
            finally
            {
                //this stuff needs to stay: even after launcher throws errors this must still run, but an edited file whose upload failed is kept
                try
                {
                    WriteLog("cleaning up");
                    // _editingFileLocation is null if the run failed before the path was set.
                    // File.Delete then throws and the empty catch absorbs it.
                    if (!_uploadPending) System.IO.File.Delete(_editingFileLocation);

                }
                catch
                {

                }

            }


        }

        private static string _logFileLocation = null;
        /// <summary>
        /// The lock serialises appends from the Task.Run threads. Each call opens and closes the
        /// file, so nothing stays open between messages.
        /// </summary>
        private static readonly Object _syncObject = new Object();

        private static void WriteLog(String message)
        {
            lock (_syncObject)
            {
                using (StreamWriter w = File.AppendText(_logFileLocation))
                {
                    w.WriteLine(String.Format("{0}:   {1}", DateTime.Now, message));
                }
            }
        }
 
        /// <summary>
        /// One HttpClient is shared by all helpers and is configured once in Main before its first
        /// request.
        /// </summary>
        private static HttpClient client = new HttpClient();
        /// <summary>
        /// Streams the response body straight into _editingFileLocation, so Main must set that path
        /// first. Errors are logged and rethrown, which aborts the run through Main's catch.
        /// </summary>
        private static async Task DownloadFile(Guid pTokenGuid)
        {
            try
            {
                using (Stream AttachmentStream = await GetDocumentAsync(pTokenGuid))
                {
                    using (var outStream = File.OpenWrite(_editingFileLocation))
                    {
                        await AttachmentStream.CopyToAsync(outStream);
                    }
                }
            }
            catch (Exception x)
            {
                WriteLog(x.Message);
                throw;
            }
        }


        /// <summary>
        /// Any status other than 200, even another 2xx code, counts as failure. The caller owns and
        /// disposes the returned stream.
        /// </summary>
        private static async Task<Stream> GetDocumentAsync(Guid pTokenGuid)
        {
            var url = new Uri(string.Format("{0}/WebServices/Handlers/DesktopClientDownloadHandler.ashx?tokenGuid={1}", client.BaseAddress, pTokenGuid));
            HttpResponseMessage response = await client.GetAsync(url.AbsoluteUri);
            if (response.StatusCode != HttpStatusCode.OK) throw new Exception("download failed for token guid: " + pTokenGuid);
            return await response.Content.ReadAsStreamAsync();

        }

        /// <summary>
        /// The whole response body is taken as the extension. Main keeps only its last path
        /// segment.
        /// </summary>
        private static async Task<string> GetDocumentExtension(Guid pTokenGuid)
        {
            var url = new Uri(string.Format("{0}/WebServices/Handlers/DesktopClientGetFileExtensionHandler.ashx?tokenGuid={1}", client.BaseAddress, pTokenGuid));
            HttpResponseMessage response = await client.GetAsync(url.AbsoluteUri);
            if (response.StatusCode != HttpStatusCode.OK) throw new Exception("file extension failed for token guid: " + pTokenGuid);
            return await response.Content.ReadAsStringAsync();

        }
        /// <summary>
        /// Sends the file as a single multipart part that uses the file name both as the field name
        /// and as the file name. A non-200 response throws, so _uploadPending stays set.
        /// </summary>
        private static async Task UploadFile(Guid pTokenGuid, string pLocalFilePath)
        {
            string fileName = new FileInfo(pLocalFilePath).Name;
            var url = new Uri(string.Format("{0}/WebServices/Handlers/DesktopClientUploadHandler_V2.ashx?tokenGuid={1}", client.BaseAddress, pTokenGuid));
            using (MultipartFormDataContent content =
            new MultipartFormDataContent())
            {
                content.Add(new StreamContent(File.OpenRead(pLocalFilePath)), fileName, fileName);
                var response = await client.PostAsync(url, content);
                if (response.StatusCode != HttpStatusCode.OK) throw new Exception("upload failed for token guid: " + pTokenGuid);
            }
        }
        /// <summary>
        /// Posts an empty multipart body and passes the Editing status in the query. Errors are
        /// only logged, so a server outage does not end the editing session.
        /// </summary>
        private static async Task SendHeartbeat(Guid pTokenGuid)
        {
            var url = new Uri(string.Format("{0}/WebServices/Handlers/DesktopClientHeartbeatHandler.ashx?tokenGuid={1}&tokenStatus={2}", client.BaseAddress, pTokenGuid, (int)DocumentClientTokenStatusEnum.Editing));
            using (MultipartFormDataContent content =
            new MultipartFormDataContent())
            {
                try
                {
                    var response = await client.PostAsync(url.AbsoluteUri, content);
                    if (response.StatusCode != HttpStatusCode.OK) throw new Exception("heartbeat failed for token guid: " + pTokenGuid);
                }
                catch (Exception x)
                {
                    WriteLog(x.Message);
                }
            }
        }

        /// <summary>
        /// The response status is not checked, but network exceptions propagate to the caller. The
        /// process name is escaped, so "Timeout x" is sent as "Timeout%20x".
        /// </summary>
        private static async Task SendStatusUpdate(Guid pTokenGuid, string pProcessName, DocumentClientTokenStatusEnum pStatus)
        {
            var url = new Uri(string.Format("{0}/WebServices/Handlers/DesktopClientHeartbeatHandler.ashx?tokenGuid={1}&tokenStatus={2}&processName={3}", client.BaseAddress, pTokenGuid, (int)pStatus, Uri.EscapeDataString(pProcessName)));
            using (MultipartFormDataContent content =
            new MultipartFormDataContent())
            {
                await client.PostAsync(url.AbsoluteUri, content);
            }
        }
        /// <summary>
        /// Set once when the type initialises, as seconds since local midnight; 09:30:15 gives
        /// ConDocEditFile34215. Runs started in the same second share the name, and Main deletes
        /// any existing file with it.
        /// </summary>
        private static string _localFileName = string.Concat("ConDocEditFile", (int)((DateTime.Now - DateTime.Today).TotalSeconds));
        /// <summary>
        /// In milliseconds, so heartbeats go out every 30 seconds.
        /// </summary>
        private static int _heartbeatCycleTime = 30000;
        private static string _editingFileLocation;
        private static bool _uploadPending;
        private static Process proc;
        private static string _currentVersion = "v1.1.0";


        /// <summary>
        /// Entries must match ProcessName exactly, without the ".exe" extension and with the same
        /// case.
        /// </summary>
        static List<string> _trashEditors = new List<string> { "chrome", "msedge", "firefox", "iexplore", "launcher" };
        /// <summary>
        /// The file is opened for reading with FileShare.None, which fails while any other handle
        /// is open. FileNotFoundException derives from IOException, so it must be caught first to
        /// be rethrown instead of read as "locked". An UnauthorizedAccessException is not an
        /// IOException and propagates.
        /// </summary>
        private static bool IsFileLocked(FileInfo file)
        {
            try
            {
                using (FileStream stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    stream.Close();
                }
            }
            catch (FileNotFoundException)
            {
                WriteLog("File does not exist");
                throw;
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                return true;
            }

            //file is not locked
            return false;
        }

        /// <summary>
        /// Both values come from the first command-line argument. If it does not split into exactly
        /// two parts they keep their defaults.
        /// </summary>
        private static Guid _tokenGuid;
        private static string _endpoint;

    }


    /// <summary>
    /// The integer values go out as the tokenStatus query parameter, so changing them changes what
    /// the server receives.
    /// </summary>
    public enum DocumentClientTokenStatusEnum
    {
        Pending = 0,
        Editing = 1,
        FinishedNoChanges = 2,
        OpenedWithUnsupportedClient = 3

    }
}
