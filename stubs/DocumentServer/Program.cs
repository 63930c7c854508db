// Stand-in for the document server: a working replacement of the four handlers under
// /WebServices/Handlers/ that the desktop client calls. It serves the files of a folder,
// one token each, on 127.0.0.1; a token whose file has been removed is no longer served.
// Usage: DocumentServer <port> <folder>
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

string port = args[0];
var documents = Directory.GetFiles(args[1]).ToDictionary(f => Guid.NewGuid(), Path.GetFullPath);

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
var app = builder.Build();
app.Urls.Add("http://127.0.0.1:" + port);
app.Run(async context =>
{
    var request = context.Request;
    if (!Guid.TryParse(request.Query["tokenGuid"], out Guid token) || !documents.TryGetValue(token, out string document) || !File.Exists(document))
    {
        context.Response.StatusCode = 404;
        return;
    }
    switch (Path.GetFileName(request.Path.Value))
    {
        case "DesktopClientGetFileExtensionHandler.ashx":
            await context.Response.WriteAsync(Path.GetExtension(document).TrimStart('.'));
            break;
        case "DesktopClientDownloadHandler.ashx":
            await context.Response.SendFileAsync(document);
            break;
        case "DesktopClientHeartbeatHandler.ashx":
            Console.WriteLine(string.Format("heartbeat token={0} status={1} processName={2}", token, request.Query["tokenStatus"], request.Query["processName"]));
            break;
        case "DesktopClientUploadHandler_V2.ashx":
            var file = (await request.ReadFormAsync()).Files[0];
            using (var output = File.Create(document))
            {
                await file.CopyToAsync(output);
            }
            Console.WriteLine(string.Format("upload {0} {1} bytes", Path.GetFileName(document), file.Length));
            break;
        default:
            context.Response.StatusCode = 404;
            break;
    }
});
app.Start();
foreach (var document in documents)
{
    Console.WriteLine(string.Format("{0} condocdesktopclientv1.1.0:{1}&http://127.0.0.1:{2}", Path.GetFileName(document.Value), document.Key, port));
}
app.WaitForShutdown();
