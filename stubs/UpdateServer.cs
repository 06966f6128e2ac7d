// Stand-in for the firmware update web server that FWUpdate asks (http://updates.example/update_test/).
// It serves one folder on a local address: filelist.php answers the names of the folder's files,
// one a line; any other name answers that file's bytes, or 404 when the folder has no such file.
// Usage: mono UpdateServer.exe FOLDER PREFIX   (PREFIX such as http://127.0.0.1:8088/update_test/)
using System;
using System.IO;
using System.Net;
using System.Text;

class UpdateServer
{
    static void Main(string[] args)
    {
        string folder = args[0];
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(args[1]);
        listener.Start();
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            string name = Path.GetFileName(context.Request.Url.AbsolutePath);
            string file = Path.Combine(folder, name);
            byte[] body = new byte[0];
            if (name == "filelist.php")
            {
                StringBuilder list = new StringBuilder();
                foreach (string listed in Directory.GetFiles(folder))
                    list.Append(Path.GetFileName(listed)).Append('\n');
                body = Encoding.ASCII.GetBytes(list.ToString());
            }
            else if (File.Exists(file))
            {
                body = File.ReadAllBytes(file);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
