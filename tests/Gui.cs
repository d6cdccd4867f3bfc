using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Tests
{
    /// <summary>
    /// Drives the windows as a user would: pumps their messages, presses their pictures and
    /// reads their private state. Each test runs in the output folder, where Images and Web are.
    /// </summary>
    static class Gui
    {
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static void InOutputFolder()
        {
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            File.Delete("AppErrors.log");
            File.Delete("HTTPErrors.log");
        }

        public static bool Pump(Func<bool> until, int timeoutMs = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!until() && watch.ElapsedMilliseconds < timeoutMs)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return until();
        }

        public static object Get(object target, string name)
        {
            return target.GetType().GetField(name, Members).GetValue(target);
        }

        public static object Call(object target, string name, params object[] args)
        {
            return target.GetType().GetMethod(name, Members).Invoke(target, args);
        }

        public static void Press(PictureBox picture)
        {
            Call(picture, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
        }

        public static void Release(PictureBox picture)
        {
            Call(picture, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
        }

        public static bool Listening(int port)
        {
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        /// <summary>
        /// Whether the web server answers. A request that it can serve, since a bare connection
        /// makes it log a failed answer, which can clash with another handler's log entry.
        /// </summary>
        public static bool WebServerAnswers()
        {
            try { return Http("GET", "/").Length > 0; }
            catch (SocketException) { return false; }
        }

        /// <summary>
        /// One request to the web server on port 80; the answer up to the closed connection. With
        /// bodyLater the body is sent a moment after the headers.
        /// </summary>
        public static string Http(string method, string url, string body = "", bool bodyLater = false)
        {
            using (var client = new TcpClient("127.0.0.1", 80))
            {
                var stream = client.GetStream();
                string request = method + " " + url + " HTTP/1.1\r\nHost: localhost\r\n" +
                    (body.Length > 0 ? "Content-Length: " + body.Length + "\r\n" : "") + "\r\n";
                byte[] bytes = Encoding.ASCII.GetBytes(bodyLater ? request : request + body);
                stream.Write(bytes, 0, bytes.Length);
                if (bodyLater)
                {
                    Thread.Sleep(100);
                    bytes = Encoding.ASCII.GetBytes(body);
                    stream.Write(bytes, 0, bytes.Length);
                }
                return new StreamReader(stream, Encoding.ASCII).ReadToEnd();
            }
        }
    }
}
