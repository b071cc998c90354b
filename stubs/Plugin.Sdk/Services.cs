// Stand-in for the maker's Plugin.Sdk services (settings files, local cache, safe external data): written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Subjects;
using System.Xml.Serialization;
using LazyCache;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Serilog;
using TerminalService.Sdk.Interfaces;

namespace Plugin.Sdk.Services
{
    public class ConfigurationService<T> where T : class
    {
        private readonly object _sync = new object();
        private readonly Subject<T> _changed = new Subject<T>();
        private T _current;

        public ConfigurationService(GeneralTerminalInfo terminalInfo, IAppCache appCache, ILogger logger)
        {
            TerminalInfo = terminalInfo;
            Logger = logger ?? Log.Logger;
        }

        protected GeneralTerminalInfo TerminalInfo { get; }
        protected ILogger Logger { get; }

        protected virtual string ConfigFileName => typeof(T).Name + ".json";

        public string FilePath => Path.Combine(TerminalInfo.PluginFolder, ConfigFileName);

        public virtual IObservable<T> Changed => _changed;

        protected virtual T GetDefaultConfig() => Activator.CreateInstance<T>();

        public virtual T Load()
        {
            T config = null;
            if (File.Exists(FilePath))
            {
                try
                {
                    config = Read();
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Не удалось прочитать настройки {File}: {Message}", FilePath, e.Message);
                }
            }
            else
            {
                config = GetDefaultConfig();
                try
                {
                    Write(config);
                    Logger.Information("Настройки по умолчанию записаны в {File}", FilePath);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Не удалось записать настройки {File}: {Message}", FilePath, e.Message);
                }
            }

            config ??= GetDefaultConfig();
            lock (_sync)
                _current = config;
            return config;
        }

        public virtual T Get()
        {
            lock (_sync)
            {
                if (_current != null)
                    return _current;
            }

            return Load();
        }

        public virtual void Save(T config)
        {
            lock (_sync)
            {
                Write(config);
                _current = config;
            }

            Logger.Information("Настройки сохранены в {File}", FilePath);
            _changed.OnNext(config);
        }

        private bool IsXml => ConfigFileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase);

        private T Read()
        {
            if (!IsXml)
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(FilePath));
            using var stream = File.OpenRead(FilePath);
            return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }

        private void Write(T config)
        {
            Directory.CreateDirectory(TerminalInfo.PluginFolder);
            if (!IsXml)
            {
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(config, Formatting.Indented));
                return;
            }

            using var stream = File.Create(FilePath);
            new XmlSerializer(typeof(T)).Serialize(stream, config);
        }
    }

    public class RemoteConfigurationService<T> : ConfigurationService<T> where T : class
    {
        public RemoteConfigurationService(ITerminalService terminalService, GeneralTerminalInfo terminalInfo, IAppCache appCache, ILogger logger)
            : base(terminalInfo, appCache, logger)
        {
        }
    }

    public sealed class LocalCacheService : ILocalCacheService
    {
        public const string FileName = "local_cache.json";

        private readonly object _sync = new object();
        private readonly string _path;
        private readonly ILogger _logger;
        private Dictionary<string, JToken> _items;

        public LocalCacheService(GeneralTerminalInfo terminalInfo, ILogger logger)
        {
            _path = Path.Combine(terminalInfo.PluginFolder, FileName);
            _logger = logger;
        }

        public T Get<T>(string key) => Read<T>(key);

        public T Get<T>(string key, Guid id) => Read<T>($"{key}:{id}");

        public void Insert<T>(string key, T value) => Write(key, value);

        public void Insert<T>(string key, T value, Guid id) => Write($"{key}:{id}", value);

        private T Read<T>(string key)
        {
            lock (_sync)
                return Items.TryGetValue(key, out var token) && token != null ? token.ToObject<T>() : default;
        }

        private void Write<T>(string key, T value)
        {
            lock (_sync)
            {
                Items[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                try
                {
                    File.WriteAllText(_path, JsonConvert.SerializeObject(Items, Formatting.Indented));
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Не удалось записать локальный кэш {File}: {Message}", _path, e.Message);
                }
            }
        }

        private Dictionary<string, JToken> Items
        {
            get
            {
                if (_items != null)
                    return _items;
                try
                {
                    if (File.Exists(_path))
                        _items = JsonConvert.DeserializeObject<Dictionary<string, JToken>>(File.ReadAllText(_path));
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Не удалось прочитать локальный кэш {File}: {Message}", _path, e.Message);
                }

                return _items ??= new Dictionary<string, JToken>();
            }
        }
    }

    public sealed class SafeExternalDataService : ISafeExternalDataService
    {
        private readonly IOperationService _operations;
        private readonly Lazy<ICredentials> _credentials;
        private readonly ILogger _logger;

        public SafeExternalDataService(IOperationService operations, Lazy<ICredentials> credentials, ILogger logger)
        {
            _operations = operations;
            _credentials = credentials;
            _logger = logger;
        }

        public string SafeGetExternalData(string key, IOrder order)
        {
            try
            {
                return _operations.TryGetOrderExternalDataByKey(order, key);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Не удалось прочитать внешние данные {Key} заказа {OrderId}: {Message}", key, order?.Id, e.Message);
                return null;
            }
        }

        public bool SafeSetExternalData(string key, string value, IOrder order, bool isPublic, ICredentials credentials = null)
        {
            try
            {
                _operations.AddOrderExternalData(key, value, isPublic, _operations.GetOrderById(order.Id), credentials ?? _credentials.Value);
                return true;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Не удалось записать внешние данные {Key} заказа {OrderId}: {Message}", key, order?.Id, e.Message);
                return false;
            }
        }
    }
}
