// Stand-in for the online licence manager: listens on http://127.0.0.1:<port>/ (5080 when no port is given),
// prints each request's method, path and form fields, and answers every request 404. It never serves a licence file.
using System;
using System.IO;
using System.Net;

string prefix = $"http://127.0.0.1:{(args.Length > 0 ? args[0] : "5080")}/";
HttpListener listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine("Licence server stand-in listening on " + prefix);
while (true)
{
    HttpListenerContext context = listener.GetContext();
    string form = new StreamReader(context.Request.InputStream).ReadToEnd();
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {WebUtility.UrlDecode(form.Replace("&", " "))}");
    context.Response.StatusCode = 404;
    context.Response.Close();
}
