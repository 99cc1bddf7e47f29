// Stand-in for the point-of-sale front-office host itself, which can't be had here: the part that
// loads the plug-in, kept in memory and shared by the start (example/) and the tests.
// Install() puts it behind PluginContext. Its licensing stands in for the licence server and always refuses.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Xml.Linq;
using Resto.Front.Api.V6.Data.Cheques;
using Resto.Front.Api.V6.Data.Common;
using Resto.Front.Api.V6.Data.Print;
using Resto.Front.Api.V6.UI;

namespace Resto.Front.Api.V6
{
    public class FrontHost : ILog, IIntegrationService, IOperationService, INotificationService, ILicensingService
    {
        private static readonly IPrinterRef ReceiptPrinter = new PrinterRef();

        private readonly string _dataStorageDirectory;
        private readonly ConcurrentDictionary<Guid, IOrder> _orders = new ConcurrentDictionary<Guid, IOrder>();
        private readonly List<Func<Guid, CashCheque>> _chequePrintingHandlers = new List<Func<Guid, CashCheque>>();

        public readonly ConcurrentQueue<string> LogLines = new ConcurrentQueue<string>();
        public readonly List<string> ErrorMessages = new List<string>();
        public readonly List<XElement> Printed = new List<XElement>();
        public readonly List<Button> Buttons = new List<Button>();
        public bool HasReceiptPrinter = true;

        private FrontHost(string dataStorageDirectory)
        {
            _dataStorageDirectory = dataStorageDirectory;
        }

        public static FrontHost Install(string dataStorageDirectory)
        {
            var host = new FrontHost(dataStorageDirectory);
            PluginContext.Log = host;
            PluginContext.Integration = host;
            PluginContext.Operations = host;
            PluginContext.Notifications = host;
            PluginContext.Licensing = host;
            return host;
        }

        /// <summary>
        /// Closes (pays) the order: each cash-cheque subscriber is asked for its addition, which is printed.
        /// </summary>
        public void CloseOrder(Guid orderId)
        {
            _orders[orderId] = new Order(orderId);
            foreach (var handler in _chequePrintingHandlers.ToArray())
            {
                Print(ReceiptPrinter, new Document { Markup = handler(orderId).BeforeCheque });
            }
        }

        public void Info(string message) => Write("INFO  " + message);

        public void Error(string message) => Write("ERROR " + message);

        public void Error(string message, Exception exception) => Write($"ERROR {message}: {exception.Message}");

        private void Write(string line)
        {
            LogLines.Enqueue(line);
            Console.WriteLine(line);
        }

        public IDisposable AddButton(Button button)
        {
            Buttons.Add(button);
            return Disposable.Create(() => Buttons.Remove(button));
        }

        public string GetDataStorageDirectoryPath() => _dataStorageDirectory;

        public IOrder GetOrderById(Guid orderId) => _orders[orderId];

        public void AddErrorMessage(string message, string title)
        {
            ErrorMessages.Add(message);
            Console.WriteLine($"[{title}] {message}");
        }

        public IPrinterRef TryGetReceiptChequePrinter(bool includeDisabled) => HasReceiptPrinter ? ReceiptPrinter : null;

        public void Print(IPrinterRef printer, Document document)
        {
            Printed.Add(document.Markup);
            Console.WriteLine(document.Markup);
        }

        public IDisposable AddCashChequePrintingHandler(Func<Guid, CashCheque> handler)
        {
            _chequePrintingHandlers.Add(handler);
            return Disposable.Create(() => _chequePrintingHandlers.Remove(handler));
        }

        public IDisposable AcquireSlot(int moduleId, Guid slotOwnerId)
        {
            throw new InvalidOperationException($"Licence server: no free slot of module {moduleId}");
        }

        private sealed record Order(Guid Id) : IOrder;

        private sealed class PrinterRef : IPrinterRef
        {
        }
    }
}
