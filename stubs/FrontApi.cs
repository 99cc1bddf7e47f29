// Stand-in for the point-of-sale front-office host's plug-in API (Resto.Front.Api.V6),
// which can't be had here: only the types and members that HikLock calls.
// FrontHost.cs holds the host's in-memory part behind these interfaces.
using System;
using System.Xml.Linq;
using Resto.Front.Api.V6.Data.Cheques;
using Resto.Front.Api.V6.Data.Common;
using Resto.Front.Api.V6.Data.Print;
using Resto.Front.Api.V6.UI;

namespace Resto.Front.Api.V6
{
    public interface IFrontPlugin
    {
    }

    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IIntegrationService Integration { get; set; }
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static ILicensingService Licensing { get; set; }
    }

    public interface ILog
    {
        void Info(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IIntegrationService
    {
        IDisposable AddButton(Button button);
        string GetDataStorageDirectoryPath();
    }

    public interface IOperationService
    {
        IOrder GetOrderById(Guid orderId);
        void AddErrorMessage(string message, string title);
        IPrinterRef TryGetReceiptChequePrinter(bool includeDisabled);
        void Print(IPrinterRef printer, Document document);
    }

    public interface INotificationService
    {
        IDisposable AddCashChequePrintingHandler(Func<Guid, CashCheque> handler);
    }

    public interface ILicensingService
    {
        IDisposable AcquireSlot(int moduleId, Guid slotOwnerId);
    }
}

namespace Resto.Front.Api.V6.Extensions
{
    public static class NotificationExtensions
    {
        public static IDisposable SubscribeOnCashChequePrinting(this INotificationService notifications, Func<Guid, CashCheque> handler)
        {
            return notifications.AddCashChequePrintingHandler(handler);
        }
    }
}

namespace Resto.Front.Api.V6.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Resto.Front.Api.V6.Data.Common
{
    public interface IOrder
    {
        Guid Id { get; }
    }

    public interface IPrinterRef
    {
    }
}

namespace Resto.Front.Api.V6.Data.Cheques
{
    public class CashCheque
    {
        public XElement BeforeCheque { get; set; }
    }
}

namespace Resto.Front.Api.V6.Data.Print
{
    public class Document
    {
        public XElement Markup { get; set; }
    }
}

namespace Resto.Front.Api.V6.UI
{
    public interface IViewManager
    {
    }

    public interface IReceiptPrinter
    {
    }

    public interface IProgressBar
    {
    }

    public class Button
    {
        public Button(string caption, Action<IViewManager, IReceiptPrinter, IProgressBar> action)
        {
            Caption = caption;
            Action = action;
        }

        public string Caption { get; }
        public Action<IViewManager, IReceiptPrinter, IProgressBar> Action { get; }
    }
}
