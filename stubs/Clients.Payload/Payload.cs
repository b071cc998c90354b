// Stand-in for the payload service and its client (Clients.Payload.*): keeps each payload under its key until it expires.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Clients.Payload.Interfaces;
using Clients.Payload.Models;
using Newtonsoft.Json;

namespace Clients.Payload.Models
{
    public class SetPayloadModel
    {
        public int Expiration { get; set; }
        public object Payload { get; set; }
    }

    public class OrderPayload
    {
        public string StoreDepartmentId { get; set; }
        public Guid? TerminalId { get; set; }
        public string ComponentKey { get; set; }
        public Guid OrderId { get; set; }
        public string OrderIdSailPlay { get; set; }
        public object OrderInfo { get; set; }
    }
}

namespace Clients.Payload.Interfaces
{
    public interface IPayloadClient
    {
        Task SetInfoAsync(string key, SetPayloadModel model);
    }
}

namespace Clients.Payload
{
    public class PayloadClient : IPayloadClient
    {
        public Task SetInfoAsync(string key, SetPayloadModel model)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentException("key is required", nameof(key));
            if (model == null)
                throw new ArgumentNullException(nameof(model));
            PayloadStore.Set(key, model);
            return Task.CompletedTask;
        }
    }

    public static class PayloadStore
    {
        private sealed class Entry
        {
            public string Json;
            public DateTime ExpiresAt;
        }

        private static readonly Dictionary<string, Entry> Entries = new Dictionary<string, Entry>();

        internal static void Set(string key, SetPayloadModel model)
        {
            var entry = new Entry { Json = JsonConvert.SerializeObject(model), ExpiresAt = DateTime.UtcNow.AddSeconds(model.Expiration) };
            lock (Entries) Entries[key] = entry;
        }

        public static string TryGetJson(string key) => Live(key)?.Json;

        private static Entry Live(string key)
        {
            lock (Entries)
            {
                if (key == null || !Entries.TryGetValue(key, out var entry))
                    return null;
                if (entry.ExpiresAt > DateTime.UtcNow)
                    return entry;
                Entries.Remove(key);
                return null;
            }
        }
    }
}
