/*
 * Runs the built program under dotnet in a fresh temporary folder, optionally after starting the
 * API server on a free loopback port with the given data written to a temporary file. Both
 * processes get the same two environment variables pointing at that port. The program's combined
 * output and exit code are kept, and the server is killed in a finally block, so it stops even
 * when the run throws.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AttendanceTest.Tests
{
    /// <summary>
    /// One run of the built program in a new working folder, against the stand-in serving the
    /// given data; with no data, nothing listens where the settings point. The program writes
    /// its log and a folder of saved replies there, named by CallInfo.
    /// </summary>
    public class ProgramRun
    {
        static string Bin = AppContext.BaseDirectory;

        public string Folder = Directory.CreateTempSubdirectory().FullName;

        public string Output;

        public int ExitCode;

        public ProgramRun(JObject data)
        {
            // Binding to port 0 lets the operating system pick a free port. The listener is
            // stopped at once so the server can bind that port itself.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string root = "http://127.0.0.1:" + port;

            Process server = null;
            try
            {
                if (data != null)
                {
                    string dataFile = Path.GetTempFileName();
                    File.WriteAllText(dataFile, data.ToString());
                    server = Start("ApiServer.dll", "--urls " + root + " --data \"" + dataFile + "\"", Bin, root);
                    // The server's output and error streams are drained in the background so its
                    // pipes never fill up while the program runs.
                    server.BeginOutputReadLine();
                    server.BeginErrorReadLine();
                    WaitForServer(port);
                }
                Process program = Start("AttendanceTest.dll", "", Folder, root);
                // Standard output, then standard error, are read to their ends before waiting for
                // the exit.
                Output = program.StandardOutput.ReadToEnd() + program.StandardError.ReadToEnd();
                program.WaitForExit();
                ExitCode = program.ExitCode;
            }
            finally
            {
                // Kill(true) also ends any child processes the server started.
                server?.Kill(true);
            }
        }

        public static JObject Data()
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(Bin, "data.json")));
        }

        public string Log()
        {
            // Single throws unless the run left exactly one .log file in the folder.
            return File.ReadAllText(Directory.GetFiles(Folder, "*.log").Single());
        }

        public JArray Saved(string name)
        {
            // The program's saved replies are expected in the folder's only subdirectory. This
            // returns the "value" array of the named file.
            return (JArray)JObject.Parse(File.ReadAllText(Path.Combine(Directory.GetDirectories(Folder).Single(), name)))["value"];
        }

        static Process Start(string dll, string arguments, string folder, string root)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(Bin, dll) + "\" " + arguments);
            info.WorkingDirectory = folder;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            // These point the program's API base and token address at the server's port. With no
            // data, nothing listens there.
            info.Environment["ATTENDANCE_V3APIS"] = root + "/";
            info.Environment["ATTENDANCE_STS"] = root + "/connect/token";
            return Process.Start(info);
        }

        static void WaitForServer(int port)
        {
            // 300 tries with 100 ms pauses give the server about 30 seconds to accept a connection
            // before a TimeoutException is thrown.
            for (int i = 0; i < 300; i++)
            {
                try
                {
                    using (TcpClient client = new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("The stand-in did not listen on port " + port);
        }
    }
}
