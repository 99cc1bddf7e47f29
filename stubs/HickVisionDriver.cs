// Stand-in for the driver of the Hikvision door controllers (LormeDor.Devices.HickVision), which can't be had here:
// a plain in-memory controller with only the members HikDevice calls. It needs no network.
using System;
using System.Collections.Concurrent;

namespace LormeDor.Devices.HickVision
{
    public class Card
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public DateTime ValidTill { get; set; }
    }

    public class Driver : IDisposable
    {
        private readonly ConcurrentDictionary<string, Card> _cards = new ConcurrentDictionary<string, Card>();

        public event Action<string> LogInfo;
        public event Action<string> LogError;
        public event Action<Card> GotCard;

        public bool InitDriver()
        {
            LogInfo?.Invoke("Driver initialised");
            return true;
        }

        public bool ConnectToDevice(string ip, int port, string username, string password)
        {
            LogInfo?.Invoke($"Connected to {ip}:{port} as {username}");
            return true;
        }

        public void GetAllCards()
        {
            foreach (var card in _cards.Values)
            {
                GotCard?.Invoke(card);
            }
            LogInfo?.Invoke($"{_cards.Count} cards read");
        }

        public void SendCard(string id, string name, int lifetimeMinutes)
        {
            _cards[id] = new Card { Id = id, Name = name, ValidTill = DateTime.Now.AddMinutes(lifetimeMinutes) };
            LogInfo?.Invoke($"Card {id} added");
        }

        public void DeleteCard(string id)
        {
            if (_cards.TryRemove(id, out _))
                LogInfo?.Invoke($"Card {id} deleted");
            else
                LogError?.Invoke($"Card {id} not found");
        }

        public void Dispose()
        {
            _cards.Clear();
        }
    }
}
