// Stand-in for Unity.Services.CloudSave (Unity Services are not available here): each signed-in player's data kept in memory for the process, values stored as JSON.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Unity.Services.Authentication;
using Unity.Services.CloudSave.Internal.Http;
using Unity.Services.CloudSave.Models;
using Unity.Services.Core;

namespace Unity.Services.CloudSave.Internal.Http
{
    public interface IDeserializable
    {
        T GetAs<T>();
    }
}

namespace Unity.Services.CloudSave.Models
{
    public class Item
    {
        public Item(string key, IDeserializable value) { Key = key; Value = value; }
        public string Key { get; }
        public IDeserializable Value { get; }
    }
}

namespace Unity.Services.CloudSave
{
    public interface IPlayerDataService
    {
        Task<Dictionary<string, string>> SaveAsync(IDictionary<string, object> data);
        Task<Dictionary<string, Item>> LoadAsync(ISet<string> keys = null);
    }

    public interface IDataService
    {
        IPlayerDataService Player { get; }
    }

    public interface ICloudSaveService
    {
        IDataService Data { get; }
    }

    public static class CloudSaveService
    {
        public static ICloudSaveService Instance { get; } = new MemoryCloudSave();

        sealed class JsonValue : IDeserializable
        {
            readonly string json;
            public JsonValue(string json) { this.json = json; }
            public T GetAs<T>() => JsonConvert.DeserializeObject<T>(json);
        }

        sealed class MemoryCloudSave : ICloudSaveService, IDataService, IPlayerDataService
        {
            // player id -> key -> value as JSON
            readonly Dictionary<string, Dictionary<string, string>> players = new Dictionary<string, Dictionary<string, string>>();

            public IDataService Data => this;
            public IPlayerDataService Player => this;

            Dictionary<string, string> Mine()
            {
                var auth = AuthenticationService.Instance;
                if (!auth.IsSignedIn) throw new RequestFailedException(401, "Cloud Save: the player is not signed in");
                if (!players.TryGetValue(auth.PlayerId, out var data)) players[auth.PlayerId] = data = new Dictionary<string, string>();
                return data;
            }

            public Task<Dictionary<string, string>> SaveAsync(IDictionary<string, object> data)
            {
                var written = new Dictionary<string, string>();
                lock (players)
                {
                    var mine = Mine();
                    foreach (var pair in data)
                    {
                        mine[pair.Key] = JsonConvert.SerializeObject(pair.Value);
                        // These write locks are fresh random ids that are neither stored nor
                        // checked, so no save here is refused as a conflict, unlike the service,
                        // which keeps one per key.
                        written[pair.Key] = Guid.NewGuid().ToString("N");
                    }
                }
                return Task.FromResult(written);
            }

            public Task<Dictionary<string, Item>> LoadAsync(ISet<string> keys = null)
            {
                var found = new Dictionary<string, Item>();
                lock (players)
                {
                    foreach (var pair in Mine())
                        if (keys == null || keys.Count == 0 || keys.Contains(pair.Key))
                            found[pair.Key] = new Item(pair.Key, new JsonValue(pair.Value));
                }
                return Task.FromResult(found);
            }
        }
    }
}
