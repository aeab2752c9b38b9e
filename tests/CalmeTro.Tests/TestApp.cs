using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using CalmeTro;
using CalmeTro.Properties;
using WebSocketSharp;
using Xunit;

// One main window serves every test, and the stand-in's terminals keep their state between them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalmeTro.Tests
{
    /// <summary>
    /// The program's main window, as Program.Main starts it, on a UI thread of its own, with the
    /// account of stubs/terminals.json in its settings.
    /// </summary>
    static class TestApp
    {
        public const int Port = 18181;
        public const string TillName = "demotill";
        public const string APIKey = "demo-api-key";
        static Form1 form;

        public static Form1 Form
        {
            get
            {
                lock (typeof(TestApp))
                {
                    if (form == null)
                    {
                        form = Start();
                    }
                    return form;
                }
            }
        }

        static Form1 Start()
        {
            Settings.Default.HostName = "demo";
            Settings.Default.TillName = TillName;
            Settings.Default.APIKey = APIKey;
            Settings.Default.InstallerId = "";
            Settings.Default.WebSocketPort = Port;
            Settings.Default.TerminalId = "22160001";
            // The window's own update check at start writes notes.txt, as the update tests do.
            File.Delete("notes.txt");
            Form1 started = null;
            ManualResetEventSlim shown = new ManualResetEventSlim();
            Thread thread = new Thread(() =>
            {
                started = new Form1();
                started.Shown += (sender, e) => shown.Set();
                Application.Run(started);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            Assert.True(shown.Wait(60000), "the main window did not open");
            WaitFor(() =>
            {
                try
                {
                    return File.ReadAllText("notes.txt") != "";
                }
                catch (IOException)
                {
                    return false;
                }
            });
            return started;
        }

        public static void OnUI(Action action)
        {
            Form.Invoke(action);
        }

        /// <summary>
        /// A psConnectCloudAPI of the test's own on the stand-in's account.
        /// </summary>
        public static psConnectCloudAPI Api(string szAPIKey = APIKey)
        {
            return new psConnectCloudAPI() { hostName = "demo", TillName = TillName, APIKey = szAPIKey, InstallerId = "" };
        }

        public static void WaitFor(Func<bool> condition)
        {
            for (int n = 0; n < 300 && !condition(); n++)
            {
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// A till on the listener's port: what the listener sends it is kept in order.
    /// </summary>
    class Till : IDisposable
    {
        public readonly WebSocket socket;
        readonly BlockingCollection<string> messages = new BlockingCollection<string>();
        public readonly ManualResetEventSlim closed = new ManualResetEventSlim();
        public ushort nCloseCode;

        public Till(bool bWaitForListener = true)
        {
            Form1 form = TestApp.Form;
            socket = new WebSocket("ws://127.0.0.1:" + TestApp.Port);
            socket.OnMessage += (sender, e) => messages.Add(e.Data);
            socket.OnClose += (sender, e) =>
            {
                nCloseCode = e.Code;
                closed.Set();
            };
            socket.Connect();
            if (bWaitForListener)
            {
                TestApp.WaitFor(() => form.listener.ClientAddress != "");
            }
        }

        public void Send(string szMsg)
        {
            socket.Send(szMsg);
        }

        public string Next()
        {
            string szMsg;
            return messages.TryTake(out szMsg, 30000) ? szMsg : null;
        }

        /// <summary>
        /// Everything up to and including the EFT response ("2|...").
        /// </summary>
        public List<string> UntilResponse()
        {
            List<string> aMsgs = new List<string>();
            string szMsg;
            do
            {
                szMsg = Next();
                Assert.NotNull(szMsg);
                aMsgs.Add(szMsg);
            } while (!szMsg.StartsWith("2|"));
            return aMsgs;
        }

        public void Dispose()
        {
            socket.Close();
            TestApp.WaitFor(() => TestApp.Form.listener.ClientAddress == "");
        }
    }
}
