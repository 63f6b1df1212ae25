// Stand-in for an IIS web server with directory browsing: serves one folder on 127.0.0.1 and lists
// folders as IIS does ("&lt;dir&gt; <A HREF=...>name</A>" for folders, "<A HREF=...>name</A>" for files),
// which is what the service's and the client's share readers parse.
// Usage: mono ShareServer.exe FOLDER PORT
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace PullApps.Stubs
{
    public class ShareServer
    {
        private readonly string root;
        private readonly HttpListener listener = new HttpListener();

        public ShareServer(string folder, int port)
        {
            root = Path.GetFullPath(folder);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            ShareServer server = new ShareServer(args[0], int.Parse(args[1]));
            server.Start();
            Console.WriteLine("Serving " + server.root + " on http://127.0.0.1:" + args[1] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                }
                context.Response.Close();
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string urlPath = "/" + string.Join("/", Uri.UnescapeDataString(context.Request.Url.AbsolutePath).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
            string path = Path.GetFullPath(root + urlPath);
            byte[] body;
            if (!path.StartsWith(root))
            {
                context.Response.StatusCode = 403;
                return;
            }
            if (File.Exists(path))
            {
                // Files are sent whatever their extension and with no content type; IIS refuses
                // extensions it has no MIME mapping for.
                body = File.ReadAllBytes(path);
            }
            else if (Directory.Exists(path))
            {
                context.Response.ContentType = "text/html";
                body = Encoding.UTF8.GetBytes(Listing(urlPath, path));
            }
            else
            {
                context.Response.StatusCode = 404;
                return;
            }
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        private static string Listing(string urlPath, string path)
        {
            string prefix = urlPath.TrimEnd('/') + "/";
            StringBuilder html = new StringBuilder();
            // No "[To Parent Directory]" link is written, which IIS puts at the top of every
            // listing below the root.
            html.Append("<html><head><title>127.0.0.1 - " + urlPath + "</title></head><body><H1>127.0.0.1 - " + urlPath + "</H1><hr>\n\n<pre>");
            foreach (DirectoryInfo folder in new DirectoryInfo(path).GetDirectories())
            {
                html.Append(folder.LastWriteTime.ToString(" M/d/yyyy  h:mm tt") + "        &lt;dir&gt; <A HREF=\"" + prefix + folder.Name + "/\">" + folder.Name + "</A><br>\n");
            }
            foreach (FileInfo file in new DirectoryInfo(path).GetFiles())
            {
                html.Append(file.LastWriteTime.ToString(" M/d/yyyy  h:mm tt") + " " + file.Length.ToString().PadLeft(12) + " <A HREF=\"" + prefix + file.Name + "\">" + file.Name + "</A><br>\n");
            }
            html.Append("</pre><hr></body></html>");
            return html.ToString();
        }
    }
}
