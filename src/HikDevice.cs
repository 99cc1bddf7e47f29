/*
 * Wraps one lock device. The constructor takes a license slot and, only if that succeeds, creates
 * the driver, subscribes to its events and queues a first card download. Every device operation
 * runs as a job on a SerialQueue, so connecting, sending, deleting and reloading happen one after
 * another off the caller's thread. Cards reported through GotCard are appended by the same queue,
 * and later jobs read that list to spare cards whose name contains "Staff".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LormeDor.Devices.HickVision;
using LormeDor.Front.Plugins.ACS.HikLock.Helpers;
using LormeDor.Front.Plugins.ACS.HikLock.Properties;
using Card = LormeDor.Devices.HickVision.Card;


namespace LormeDor.Front.Plugins.ACS.HikLock
{
    public class HikDevice : IDisposable
    {
        private Driver _driver;

        private readonly string _ip;
        private readonly int _port;
        private readonly string _username;
        private readonly string _password;
        private readonly IDisposable _licenseSlot;
        
        private readonly Guid _id = Guid.NewGuid();
        public bool Licensed = false;
        private bool _connected = false;
        
        /// <summary>
        /// Lifetime in minutes given to each card sent, read once per instance.
        /// </summary>
        private readonly int _cardLifeTime = Settings.Default.CardLifeTimeMinutes;
        private readonly SerialQueue _queue = new SerialQueue();

        public List<Card> CardsOnDevice = new List<Card>();

        public HikDevice(string ip, int port, string username, string password)
        {
            _ip = ip;
            _port = port;
            _username = username;
            _password = password;
            try
            {
                _licenseSlot = Resto.Front.Api.V6.PluginContext.Licensing.AcquireSlot(HikLockPlugin.DeviceConnectorLicenseId, _id);
            }
            catch (Exception exception)
            {
                Resto.Front.Api.V6.PluginContext.Log.Error($"Couldn`t acquire license slot for device {_ip}:{_port}", exception);
                Resto.Front.Api.V6.PluginContext.Operations.AddErrorMessage($"Лицензионное ограничение: Устройство {_ip}:{_port} недоступно", "HikLock");
                // Returning here leaves _driver null and Licensed false, and every public method
                // checks Licensed before touching the driver.
                return;
            }
            Licensed = true;
            _driver = new Driver();
            _driver.LogInfo += OnDriverLog;
            _driver.LogError += OnDriverError;
            _driver.GotCard += OnGotCard;

            if (_driver.InitDriver())
            {
                GetAllCardsFromDevice();
            } 
            
        }
        
        /// <summary>
        /// Обработка сообщения драйвера
        /// </summary>
        private void OnDriverLog(string message)
        {
            Resto.Front.Api.V6.PluginContext.Log.Info($"Device {_ip}:{_port} Message : {message}");
        }
        
        /// <summary>
        /// Обработка ошибки драйвера
        /// </summary>
        private void OnDriverError(string message)
        {
            Resto.Front.Api.V6.PluginContext.Log.Error($"Device {_ip}:{_port} Error : {message}");
        }
        
        /// <summary>
        /// Обработка сообщения драйвера о карте
        /// </summary>
        private void OnGotCard(Card card)
        {
            // Adding through the queue keeps list changes ordered with the jobs that clear and
            // read it.
            _queue.Enqueue(() =>
            {
                CardsOnDevice.Add(card);
            });
       }
        
        /// <summary>
        /// Загрузка всех карт с этого устройства
        /// </summary>
        public void GetAllCardsFromDevice()
        {
            if (!Licensed)
                return;
                _queue.Enqueue(() =>
                {
                    OnDriverLog("Get All Cards Initiated");
                    // The connection is made on the first download and reused afterwards; a failed
                    // attempt is retried on the next call.
                    if (!_connected)
                    {
                        _connected = _driver.ConnectToDevice(_ip, _port, _username, _password);
                        if (!_connected)
                            return;
                    }

                    // The list is cleared first so it is rebuilt only from the cards the driver
                    // then reports through OnGotCard.
                    CardsOnDevice.Clear();
                    _driver.GetAllCards();
                });
        }
        
        /// <summary>
        /// Добавление карты на устройство
        /// </summary>
        public void SendCardToDevice(string message)
        {
            if (!Licensed)
                return;
            _queue.Enqueue(() =>
            {
                //Не трогает карты для персонала
                if (!CardsOnDevice.Where(c => c.Name.Contains("Staff") && c.Id == message).Any()){
                    // Example: if a card with Id "42" and a name containing "Staff" is cached,
                    // "42" is skipped; otherwise the id goes out as both parameters.
                    _driver.SendCard(message, message, _cardLifeTime);
                }
                else
                    OnDriverLog($"Skipping card {message}, it`s a Staff Card");
                // Runs inside this job against the list as it stood before the send; the reload is
                // queued as a later job.
                ClearAllExpiredCards();
                GetAllCardsFromDevice();
            });
        }

        private void ClearAllExpiredCards()
        {
            // A non-staff card counts as expired once local time passes ValidTill.
            foreach (var card in CardsOnDevice.Where(c => !c.Name.Contains("Staff") && DateTime.Now > c.ValidTill))
            {
                _driver.DeleteCard(card.Id);
            }
        }

        /// <summary>
        /// Удаляет все карты не для персонала
        /// </summary>
        public void ClearAllCards()
        {
            if (!Licensed)
                return;
            _queue.Enqueue(() =>
            {
                //Удаляем текущие карты
                foreach (var card in CardsOnDevice.Where(c => !c.Name.Contains("Staff")))
                {
                    _driver.DeleteCard(card.Id);
                }
                
                // Queues a fresh download so the cached list matches the device after deletions.
                GetAllCardsFromDevice();
            });
        }
        
        public void Dispose()
        {
            // Disposing the queue first waits for the most recent job, so pending driver work ends
            // before the slot and driver are released.
            _queue?.Dispose();
            _licenseSlot?.Dispose();
            _driver?.Dispose();
        }
    }
}
