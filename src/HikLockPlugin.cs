/*
 * Issues four-digit door codes and pushes them to the door controllers. The cash-server role
 * builds one HikDevice per entry loaded by DeviceLoader and sends codes to every device directly.
 * The other role passes codes on through WClient. Codes come either from the order's Guid when a
 * cash cheque prints, or at random from a button, and both paths put the same receipt markup
 * around the code. The static device list is filled once in the constructor and then used by every
 * send, clear and dispose.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Text;
using LormeDor.Front.Plugins.ACS.HikLock.Cache;
using LormeDor.Front.Plugins.ACS.HikLock.Properties;
using JetBrains.Annotations;
using Resto.Front.Api.V6;
using Resto.Front.Api.V6.Attributes;
using Resto.Front.Api.V6.Data.Cheques;
using Resto.Front.Api.V6.Data.Common;
using Resto.Front.Api.V6.Data.Print;
using Resto.Front.Api.V6.Extensions;
using Resto.Front.Api.V6.UI;

namespace LormeDor.Front.Plugins.ACS.HikLock
{
    [PluginLicenseModuleId(19011701)]
    [UsedImplicitly]
    public class HikLockPlugin: IFrontPlugin, IDisposable
    {
        public const int DeviceConnectorLicenseId = 36029701;
        
        /// <summary>
        /// Set only in the cash-server role; the client role leaves it null.
        /// </summary>
        private DeviceLoader _deviceLoader;
        private readonly WServer _server;
        /// <summary>
        /// Set only in the client role, so its use is always guarded by _isCashServer.
        /// </summary>
        private WClient _client;

        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();
        private readonly Random _random = new Random();
        
        /// <summary>
        /// Read once from settings; it picks the role for the whole lifetime of the plugin.
        /// </summary>
        private readonly bool _isCashServer = Settings.Default.IsCashServer;
        
        /// <summary>
        /// Static so HandleCardMessage, which has no instance, reaches the same devices the
        /// constructor filled.
        /// </summary>
        private static List<HikDevice> devices = new List<HikDevice>();

        public HikLockPlugin()
        {
            if (_isCashServer)
            {
                _deviceLoader = new DeviceLoader("devices.json");
                foreach (var deviceInfo in _deviceLoader.Devices)
                {
                    var device = new HikDevice(deviceInfo.Ip,deviceInfo.Port, deviceInfo.Username, deviceInfo.Password);
                    devices.Add(device);
                }
                _server = new WServer();
                // Adding the server to _subscriptions means Dispose tears it down along with the
                // buttons.
                _subscriptions.Add(_server);
                _subscriptions.Add(PluginContext.Integration.AddButton(new Button("Удалить все карты с контроллеров", OnCardClearRequested)));
            }
            else
            {
                _client = new WClient();
                _subscriptions.Add(_client);
            }

            // Both roles get the print button and the cheque hook; only the clear-cards button is
            // limited to the cash server.
            _subscriptions.Add(PluginContext.Integration.AddButton(new Button("Распечатать код от туалета", OnChequePrint)));
            _subscriptions.Add(PluginContext.Notifications.SubscribeOnCashChequePrinting(onCashChequePrinting));
        }

        /// <summary>
        /// Runs as a cash cheque prints; the returned CashCheque puts the code markup in
        /// BeforeCheque.
        /// </summary>
        private CashCheque onCashChequePrinting(Guid orderId)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            
            // Derived from the order Guid, so every print of the same order gives the same code.
            var openCode = ToCardNumber(order.Id);
           
            // A failed send is only logged, so the cheque still prints its code.
            try
            {
                if (_isCashServer)
                {
                    //Посылаем на все контроллеры
                    foreach (var device in devices)
                    {
                        device.SendCardToDevice(openCode);
                    }
                }
                else
                {
                    _client.SendCard(openCode);
                }
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error("Got error in cash cheque subscriber", exception);
            }
            
            var cheque = new CashCheque()
            {
                BeforeCheque = GenerateToiletAddition(openCode)
            };
            PluginContext.Log.Info($"Cashing out {openCode}");
            return cheque;
        }

        /// <summary>
        /// Генерация текста для чека с кодом доступа
        /// </summary>
        private System.Xml.Linq.XElement GenerateToiletAddition(string cardId)
        {
            // Order in the receipt: star line, prompt, blank line, code in f2 followed by " #",
            // blank line, lock reminder, star line, empty line.
            var xAddition = new System.Xml.Linq.XElement("doc");
            var center = new System.Xml.Linq.XElement("center", "***********************************************");
            var br = new System.Xml.Linq.XElement("np");
            var emptyLine = new System.Xml.Linq.XElement("np", " ");
            var betweenLine = new System.Xml.Linq.XElement("center", "Для доступа в туалет используйте код:");
            var doNotForget = new System.Xml.Linq.XElement("center", "Не забудьте заблокировать дверь изнутри");
            var openCodeText = new System.Xml.Linq.XElement("f2", new System.Xml.Linq.XElement("center", cardId + " #"));
            
            xAddition.Add(center);
            xAddition.Add(betweenLine);
            xAddition.Add(br);
            xAddition.Add(openCodeText);
            // br already has a parent here, so LINQ to XML adds a copy rather than moving it.
            xAddition.Add(br);
            xAddition.Add(doNotForget);
            xAddition.Add(center);
            xAddition.Add(emptyLine);
            return xAddition;
        }

        
        /// <summary>
        /// Has no try/catch, so a device error reaches the caller.
        /// </summary>
        public static void HandleCardMessage(string cardId)
        {
            foreach (var device in devices)
            {
                device.SendCardToDevice(cardId);
            }
        }
        
        /// <summary>
        /// Makes a four-digit code from the absolute value. For example, 123456 gives "3456" (the
        /// last four digits), and -42 gives "0042" (left-padded with zeros).
        /// </summary>
        private string ToCardNumber(int number)
        {
            string orderIdStr = number > 0 ? number.ToString() : (-1 * number).ToString();
            if (orderIdStr.Length > 4)
            {
                return orderIdStr.Substring(orderIdStr.Length - 4, 4);
            }

            StringBuilder nbuilder = new StringBuilder();
            for (int i = 4 - orderIdStr.Length; i > 0; i--)
            {
                nbuilder.Append("0");
            }

            nbuilder.Append(orderIdStr);

            return nbuilder.ToString();
        }
        
        private string ToCardNumber(Guid orderId)
        {
            // Reads the first four bytes of the Guid's byte array as an Int32 in the machine's
            // byte order.
            var num = BitConverter.ToInt32(orderId.ToByteArray(), 0);
            return ToCardNumber(num);
        }

        /// <summary>
        /// Печать кода на принтере чеков
        /// </summary>
        private void OnChequePrint(IViewManager viewManager, IReceiptPrinter receiptPrinter, IProgressBar progressBar)
        {
            // The printer is looked up first, but the code is sent whether or not one is found.
            var printer = PluginContext.Operations.TryGetReceiptChequePrinter(false);
            // Next(10000) returns a value from 0 to 9999, so padding always gives four digits, for
            // example 7 becomes "0007".
            var num = _random.Next(10000);
            var cardId = ToCardNumber(num);
            try
            {
                if (_isCashServer)
                {
                    foreach (var device in devices)
                    {
                        device.SendCardToDevice(cardId);
                    }
                }
                else
                {
                    _client.SendCard(cardId);
                }
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error("Got error in cash cheque subscriber", exception);
            }

            var document = new Document()
            {
                Markup = GenerateToiletAddition(cardId)
            };
            if (printer != null)
            {
                PluginContext.Log.Info($"Force Printing {cardId}");
                PluginContext.Operations.Print(printer, document);
            }
            else
            {
                PluginContext.Log.Info("НЕ УДАЛОСЬ ПОЛУЧИТЬ ПРИНТЕР ЧЕКОВ");
            }
        }
        
        /// <summary>
        /// Удалить все карты (кроме карт для рабочего персонала)
        /// </summary>
        private void OnCardClearRequested(IViewManager viewManager, IReceiptPrinter receiptPrinter, IProgressBar progressBar)
        {
            // Only the cash server holds the devices; in the client role this button is never
            // added.
            if (_isCashServer)
            {
                foreach (var device in devices)
                {
                    device.ClearAllCards();
                }
            }
            else
            {
                PluginContext.Log.Error("HOW DID U GET HERE (NON MAIN GOT IN BUTTON)");
            }
        }

        public void Dispose()
        {
            // The devices are static but are disposed here with this instance, before the
            // subscriptions.
            foreach (var device in devices)
            {
                device.Dispose();
            }
            _subscriptions.Dispose();
        }
    }
}
