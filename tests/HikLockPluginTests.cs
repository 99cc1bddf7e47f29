/*
 * Drives HikLockPlugin through the in-memory FrontHost from stubs, with no real front-office host
 * or door controllers. Each test gets a new class instance, so the constructor installs a fresh
 * host over a new temporary data directory and points the plug-in's WebSocket address at a free
 * loopback port, in cash-server mode unless the test switches it. Tests write devices.json, press
 * buttons by caption, close orders, and then read back what the host collected: printed markup,
 * error messages and log lines. DeviceLoader and SerialQueue are also tested directly, without the
 * plug-in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using LormeDor.Front.Plugins.ACS.HikLock.Cache;
using LormeDor.Front.Plugins.ACS.HikLock.Helpers;
using LormeDor.Front.Plugins.ACS.HikLock.Properties;
using Resto.Front.Api.V6;
using Xunit;

namespace LormeDor.Front.Plugins.ACS.HikLock.Tests
{
    // PluginContext and the plug-in's device list are static: all tests stay in this one class, run one after another.
    public class HikLockPluginTests : IDisposable
    {
        /// <summary>
        /// Press looks buttons up with Single, so these captions must match the ones the plug-in
        /// registers exactly.
        /// </summary>
        private const string PrintButton = "Распечатать код от туалета";
        private const string ClearButton = "Удалить все карты с контроллеров";

        /// <summary>
        /// A new temporary directory for each test, deleted in Dispose; it is the host's data
        /// storage directory, where devices.json is written and read.
        /// </summary>
        private readonly string _dataDirectory = Directory.CreateTempSubdirectory("hiklock").FullName;
        private readonly FrontHost _host;

        public HikLockPluginTests()
        {
            // Install replaces every service in the static PluginContext, so buttons, printouts
            // and logs from an earlier test are not visible here.
            _host = FrontHost.Install(_dataDirectory);
            // Port 0 makes the operating system pick a free loopback port; the listener is stopped
            // at once so that the plug-in's server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Settings.Default.WebSocketAddress = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Cash-server mode is the default; the terminal tests set this to false before they
            // construct a plug-in.
            Settings.Default.IsCashServer = true;
        }

        public void Dispose()
        {
            Directory.Delete(_dataDirectory, true);
        }

        private void WriteDevices(params string[] ips)
        {
            // Every device gets port 8000 and the same credentials, so devices differ only by IP,
            // which is why the expected messages name ip:8000.
            var devices = ips.Select(ip => new DeviceInfo { Ip = ip, Port = 8000, Username = "admin", Password = "12345" });
            File.WriteAllText(Path.Combine(_dataDirectory, "devices.json"), Newtonsoft.Json.JsonConvert.SerializeObject(devices));
        }

        private void Press(string caption)
        {
            _host.Buttons.Single(b => b.Caption == caption).Action(null, null, null);
        }

        private string LastPrintedCode()
        {
            // The code is the text of the f2 element in the most recent printout; Last throws if
            // nothing has been printed.
            return _host.Printed.Last().Element("f2").Value;
        }

        private static void Connect(Uri uri)
        {
            // Connecting and closing again only proves that something accepts WebSocket
            // connections at the address; ConnectAsync throws when nothing is listening.
            using (var client = new ClientWebSocket())
            {
                client.ConnectAsync(uri, CancellationToken.None).GetAwaiter().GetResult();
            }
        }

        private Uri ServerUri => new Uri($"ws://{Settings.Default.WebSocketAddress}/");

        [Fact]
        public void CashServerStartRefusesUnlicensedControllersAndListens()
        {
            WriteDevices("127.0.0.1", "127.0.0.2");
            using (new HikLockPlugin())
            {
                // FrontHost.AcquireSlot always throws, so each controller gives one licence error,
                // in the order the devices are listed in the file.
                Assert.Equal(new[]
                {
                    "Лицензионное ограничение: Устройство 127.0.0.1:8000 недоступно",
                    "Лицензионное ограничение: Устройство 127.0.0.2:8000 недоступно"
                }, _host.ErrorMessages);
                Assert.Equal(new[] { ClearButton, PrintButton }, _host.Buttons.Select(b => b.Caption));
                Connect(ServerUri);
            }
        }

        [Fact]
        public void TerminalHasOnlyPrintButtonAndRelaysItsCodeToCashServer()
        {
            // The cash-server instance stays alive and keeps listening while the second instance,
            // constructed after the flag is flipped, acts as a terminal.
            using (new HikLockPlugin())
            {
                var cashServerButtons = _host.Buttons.Count;
                Settings.Default.IsCashServer = false;
                using (new HikLockPlugin())
                {
                    // Both instances add buttons to the same host, so the terminal's buttons are
                    // the ones after the cash server's count.
                    var terminalButton = Assert.Single(_host.Buttons.Skip(cashServerButtons));
                    Assert.Equal(PrintButton, terminalButton.Caption);
                    terminalButton.Action(null, null, null);
                    // Removing " #" leaves the bare four digits, which the cash server is expected
                    // to log as received within five seconds.
                    var code = LastPrintedCode().Replace(" #", "");
                    Assert.True(SpinWait.SpinUntil(() => _host.LogLines.Any(l => l.EndsWith("Got message: " + code)), TimeSpan.FromSeconds(5)));
                }
            }
        }

        [Fact]
        public void PrintButtonPrintsFourDigitCodeOrLogsMissingPrinter()
        {
            using (new HikLockPlugin())
            {
                Press(PrintButton);
                Assert.Matches(@"^\d{4} #$", LastPrintedCode());

                // With no receipt printer, the second press must print nothing more (Printed still
                // holds one item) and log the missing printer instead.
                _host.HasReceiptPrinter = false;
                Press(PrintButton);
                Assert.Single(_host.Printed);
                Assert.Contains(_host.LogLines, l => l.EndsWith("НЕ УДАЛОСЬ ПОЛУЧИТЬ ПРИНТЕР ЧЕКОВ"));
            }
        }

        [Fact]
        public void ReceiptCarriesCodeMadeFromOrderId()
        {
            using (new HikLockPlugin())
            {
                // The expected code is the last four digits of the number's magnitude,
                // zero-padded: 42 gives 0042, 1234567 gives 4567 and -98765 gives 8765.
                foreach (var (orderNumber, code) in new[] { (42, "0042"), (1234567, "4567"), (-98765, "8765") })
                {
                    var orderId = new byte[16];
                    // On a little-endian machine these four bytes become the Guid's first field,
                    // so the plug-in sees the same int.
                    BitConverter.GetBytes(orderNumber).CopyTo(orderId, 0);
                    _host.CloseOrder(new Guid(orderId));
                    Assert.Equal(code + " #", LastPrintedCode());
                }
            }
        }

        [Fact]
        public void ClearCardsSkipsUnlicensedControllersQuietly()
        {
            WriteDevices("127.0.0.1");
            using (new HikLockPlugin())
            {
                // Removes the licence refusals from startup, so that only the effects of the
                // button press are counted.
                _host.ErrorMessages.Clear();
                var logLines = _host.LogLines.Count;
                Press(ClearButton);
                Assert.Empty(_host.ErrorMessages);
                // An unchanged log count means the unlicensed controller is skipped without even a
                // log line.
                Assert.Equal(logLines, _host.LogLines.Count);
            }
        }

        [Fact]
        public void DisposeRemovesButtonsSubscriptionAndServer()
        {
            // Disposing straight after construction must remove the buttons, the cheque
            // subscription (CloseOrder then prints nothing) and the WebSocket server (connecting
            // then throws).
            new HikLockPlugin().Dispose();
            Assert.Empty(_host.Buttons);
            _host.CloseOrder(Guid.NewGuid());
            Assert.Empty(_host.Printed);
            Assert.ThrowsAny<Exception>(() => Connect(ServerUri));
        }

        [Fact]
        public void TerminalWithoutCashServerLogsFailedSendAndStillPrints()
        {
            // No cash server is started in this test, so the terminal's send has nothing to reach.
            Settings.Default.IsCashServer = false;
            using (new HikLockPlugin())
            {
                Press(PrintButton);
                Assert.Contains(_host.LogLines, l => l.Contains("Got error in cash cheque subscriber"));
                // The failed send is only logged; the code is still printed once.
                Assert.Single(_host.Printed);
            }
        }

        [Fact]
        public void DeviceLoaderRenamesUnreadableFileAndRefusesOtherFormats()
        {
            File.WriteAllText(Path.Combine(_dataDirectory, "devices.json"), "{ not json");
            // Unparseable JSON gives an empty device list instead of throwing.
            Assert.Empty(new DeviceLoader("devices.json").Devices);
            // The bad file is renamed to devices- followed by five numeric groups and -bug.json,
            // and it is the only file left in the directory.
            Assert.Matches(@"^devices-\d{2}-\d{2}-\d{4}-\d{2}-\d{2}-bug\.json$", Path.GetFileName(Assert.Single(Directory.GetFiles(_dataDirectory))));
            // Assert.Throws checks the exact type, so any file extension other than .json must
            // raise a plain Exception.
            Assert.Throws<Exception>(() => new DeviceLoader("devices.xml"));
        }

        [Fact]
        public void SerialQueueRunsActionsInOrderAndDisposeWaitsForLast()
        {
            var done = new List<int>();
            var queue = new SerialQueue();
            // The first action sleeps longest, yet the order must stay 1, 2, 3, so the actions run
            // one at a time.
            queue.Enqueue(() => { Thread.Sleep(200); done.Add(1); });
            queue.Enqueue(() => done.Add(2));
            queue.Enqueue(() => { Thread.Sleep(100); done.Add(3); });
            queue.Dispose();
            // done is checked right after Dispose returns, so Dispose must wait until the queued
            // actions have finished.
            Assert.Equal(new[] { 1, 2, 3 }, done);

            // An action that enqueues another while Dispose is running; the test only requires
            // that Dispose returns within five seconds, and does not check whether the inner
            // action runs.
            queue.Enqueue(() => { Thread.Sleep(200); queue.Enqueue(() => done.Add(4)); });
            Assert.True(Task.Run(queue.Dispose).Wait(TimeSpan.FromSeconds(5)));
        }
    }
}
