// Stand-in for Excel, the host program: it creates the RTD server by its ProgId and makes the calls
// that Excel makes for =RTD cells, typed on standard input as "<topicId> <argument>..." or "-<topicId>".
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;

namespace ExcelHost
{
    /// <summary>
    /// Runs the RTD server whose ProgId matches the first argument on a Windows message loop; a
    /// background thread posts each typed line to that loop as ConnectData or DisconnectData, and
    /// each UpdateNotify queues a RefreshData whose pairs are printed, followed by Heartbeat.
    /// </summary>
    class ExcelHost : IRTDUpdateEvent
    {
        static readonly Control s_loop = new Control();
        static IRtdServer s_server;

        static int Main(string[] args)
        {
            string progId = args.Length > 0 ? args[0] : "GTO";
            Type type = Assembly.Load("ExcelRTD").GetTypes()
                .First(t => t.GetCustomAttributes<ProgIdAttribute>().Any(p => p.Value == progId));
            s_server = (IRtdServer)Activator.CreateInstance(type);
            IntPtr handle = s_loop.Handle; // lets the other thread post to the loop
            int started = s_server.ServerStart(new ExcelHost());
            Console.WriteLine("ServerStart: " + started);
            if (started != 1)
                return 1;
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    s_loop.Invoke(new Action(() => Run(line)));
                s_loop.Invoke(new Action(End));
            }) { IsBackground = true }.Start();
            Application.Run();
            return 0;
        }

        static void Run(string command)
        {
            string[] words = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return;
            if (words[0].StartsWith("-"))
            {
                s_server.DisconnectData(int.Parse(words[0].Substring(1)));
                return;
            }
            Array arguments = words.Skip(1).ToArray();
            bool getNewValues = true;
            Console.WriteLine(words[0] + ": " + s_server.ConnectData(int.Parse(words[0]), ref arguments, ref getNewValues));
        }

        static void Refresh()
        {
            int topicCount = 0;
            Array updates = s_server.RefreshData(ref topicCount);
            for (int i = 0; i < topicCount; i++)
                Console.WriteLine(updates.GetValue(0, i) + ": " + updates.GetValue(1, i));
            int heartbeat = s_server.Heartbeat();
            if (heartbeat != 1)
            {
                Console.WriteLine("Heartbeat: " + heartbeat);
                End();
            }
        }

        static void End()
        {
            s_server.ServerTerminate();
            Application.Exit();
        }

        public void UpdateNotify()
        {
            s_loop.BeginInvoke(new Action(Refresh));
        }
    }
}
