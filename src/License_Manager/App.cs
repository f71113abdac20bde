/*
 * Keeps a single License Manager instance per Windows session and lets a later launch bring the
 * existing window forward. At startup the app binds a loopback TCP listener on a port chosen from
 * the user's position in the local account list. If another process with the same name runs in
 * this session, the new launch connects to that port, or shows a message when it cannot, and then
 * shuts down. Otherwise it starts an accept loop whose callback restores the main window and then
 * re-arms itself.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;

namespace License_Manager
{
    [Serializable]
    public class LicenseAdminException : Exception
    {
        public LicenseAdminException(string message) : base(message)
        {
            // The message is logged when the exception is constructed, before any throw.
            Utils.LogMessage("LicenseAdminException: " + message);
        }
    }

    public partial class App : Application
    {
        MainWindow _main;
        /// <summary>
        /// First port of the per-user range; GetPortForUserTask adds the user's index in the
        /// account list, so the third account gets 43019.
        /// </summary>
        readonly int BASE_PORT = 43017;
        readonly int SOCKET_CONNECTION_TIMEOUT_MS = 2000;
        IPEndPoint _localEndPoint;
        Socket _socket;

        static App()
        {
            // Makes WPF bindings format numbers and dates by the current culture instead of the
            // default en-US.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // If InitSocket fails, _socket stays null, and the Connect or BeginAccept call below
            // throws into its catch.
            InitSocket(SOCKET_CONNECTION_TIMEOUT_MS);

            bool start_minimized = false;
            bool restart_instance = false;
            if (e.Args.Length > 0)
            {
                if (Array.IndexOf(e.Args, "/background") >= 0)
                    start_minimized = true;
                if (Array.IndexOf(e.Args, "/restart") >= 0)
                    restart_instance = true;
            }

            System.Diagnostics.Process current_process = System.Diagnostics.Process.GetCurrentProcess();
            // Matches on process name and session only, so copies running under other users'
            // sessions are ignored.
            System.Diagnostics.Process running_process = System.Diagnostics.Process.GetProcesses().Where(process =>
                                             process.Id != current_process.Id && process.SessionId == current_process.SessionId &&
                                             process.ProcessName.Equals(current_process.ProcessName)).FirstOrDefault();

            bool instance_is_already_running = running_process != null;

            if (restart_instance && instance_is_already_running)
            {
                running_process.Kill();
                // Waits only 50 ms; if the old process has not exited by then, this launch still
                // signals it and shuts down.
                instance_is_already_running = !running_process.WaitForExit(50);
            }

            if (instance_is_already_running)
            {
                try
                {
                    // The connection itself is the signal; the running instance's AcceptCallback
                    // shows its window.
                    _socket.Connect(_localEndPoint);
                }
                catch (Exception ex)
                {
                    Utils.LogMessage("Could not connect to socket: " + ex.Message);
                    Utils.DisplayInfoMessage("Northwind Labs License Administrator is already running.  Check your system tray if it's not visible.");
                }
                Shutdown();
            }
            else
            {
                try
                {
                    _socket.BeginAccept(new AsyncCallback(AcceptCallback), _socket);
                }
                catch (Exception ex)
                {
                    Utils.LogMessage("BeginAccept to socket failed: " + ex.Message);
                }

                _main = new MainWindow();
                if (start_minimized)
                {
                    // Show then Hide creates the window once while leaving it hidden.
                    _main.Show();
                    _main.Hide();
                }
                else
                    _main.Show();
            }
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {

        }

        private void AcceptCallback(IAsyncResult result)
        {
            Socket socket = result.AsyncState as Socket;
            // The accepted connection carries no data, so it is closed at once.
            socket.EndAccept(result).Close();

            // The accept callback runs off the UI thread, so window access goes through the
            // dispatcher.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (_main != null)
                {
                    _main.Show();
                    _main.WindowState = WindowState.Normal;
                }
            }));
            // Re-arms the listener so later launches are also caught.
            socket.BeginAccept(new AsyncCallback(AcceptCallback), socket);
        }

        private void InitSocket(int timeout)
        {
            try
            {
                var localIPAddress = IPAddress.Parse("127.0.0.1");
                Task<int> portTask = GetPortForUserTask();
                // Bounds the lookup to the timeout (2000 ms); if it takes longer, no socket is
                // created.
                if (portTask.Wait(timeout))
                {
                    int portNumberForUser = portTask.Result;
                    _localEndPoint = new IPEndPoint(localIPAddress, portNumberForUser);

                    _socket = new Socket(localIPAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    _socket.Bind(_localEndPoint);
                    _socket.Listen(10);
                }
                else
                {
                    Utils.LogMessage("Could not initialize socket");
                }
            }
            catch
            {
            }
        }

        private Task<int> GetPortForUserTask()
        {
            return Task.Factory.StartNew(
                () =>
                {
                    int port = BASE_PORT;
                    // Enumerates local accounts on this machine; the port is BASE_PORT plus the
                    // current user's index, or one past the last entry when no name matches, e.g.
                    // three entries with no match give 43020.
                    var query = new System.Management.SelectQuery("SELECT * FROM Win32_UserAccount Where Domain=\"" + Dns.GetHostName() + "\" AND LocalAccount=true");

                    var searcher = new System.Management.ManagementObjectSearcher(query);
                    // Allows WMI three seconds, longer than InitSocket's two-second wait.
                    searcher.Options.Timeout = new TimeSpan(0, 0, 3);
                    searcher.Options.ReturnImmediately = false;
                    foreach (var entry in searcher.Get())
                    {
                        if (Object.Equals(entry["Name"], Environment.UserName))
                            return port;
                        port += 1;
                    }
                    return port;
                });
        }
    }
}
