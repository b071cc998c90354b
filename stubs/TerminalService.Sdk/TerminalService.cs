// Stand-in for the maker's terminal service SDK (TerminalService.Sdk): tasks from its cloud, completions, device info; written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LazyCache;
using Newtonsoft.Json;
using Plugin.Sdk.Models;
using Resto.Front.Api;
using Serilog;
using TerminalService.Sdk.Enums;
using TerminalService.Sdk.Interfaces;
using TerminalService.Sdk.Models.Terminals;

namespace TerminalService.Sdk.Enums
{
    public enum TerminalTaskStatus
    {
        Completed,
        Failed
    }
}

namespace TerminalService.Sdk.Models.Terminals
{
    public class TerminalTask<T>
    {
        public Guid Id { get; set; }
        public string Method { get; set; }
        public T Payload { get; set; }
    }
}

namespace TerminalService.Sdk.Interfaces
{
    public interface ITerminalService
    {
        void SubscribeTaskCreated<T>(string method, Action<TerminalTask<T>> handler);
        Task TaskCompleteAsync<T>(Guid taskId, TerminalTaskStatus status, T result);
    }

    public interface ITerminalServiceConfiguration
    {
        Guid DeviceGuid { get; }
    }

    public interface IDeviceService
    {
        Guid TryGetDeviceGuid();
    }
}

namespace TerminalService.Sdk.Helpers
{
    public static class TerminalInfoHelper
    {
        public static int GetTerminalNumber(IAppCache appCache)
            => (appCache.Get<GeneralTerminalInfo>(GeneralTerminalInfo.CacheKey)
                ?? throw new InvalidOperationException("Сведений о терминале нет: плагин не запущен.")).Number;
    }
}

namespace TerminalService.Sdk.EventsHandlers
{
    public interface IEventsHandler : IDisposable
    {
    }

    public abstract class SdkEventsHandler : IEventsHandler
    {
        protected SdkEventsHandler(ILogger logger)
            => logger.Debug("{Handler}: обработчик SDK сервиса терминалов (заглушка) создан", GetType().Name);

        public void Dispose() => GC.SuppressFinalize(this);
    }

    public sealed class TerminalEventsHandler : SdkEventsHandler { public TerminalEventsHandler(ILogger logger) : base(logger) { } }
    public sealed class BackOfficeEventHandler : SdkEventsHandler { public BackOfficeEventHandler(ILogger logger) : base(logger) { } }
    public sealed class OrderDetailEventsHandler : SdkEventsHandler { public OrderDetailEventsHandler(ILogger logger) : base(logger) { } }
    public sealed class OrderOpenEventsHandler : SdkEventsHandler { public OrderOpenEventsHandler(ILogger logger) : base(logger) { } }
    public sealed class OrderPaymentStartEventsHandler : SdkEventsHandler { public OrderPaymentStartEventsHandler(ILogger logger) : base(logger) { } }
    public sealed class AloHandler : SdkEventsHandler { public AloHandler(ILogger logger) : base(logger) { } }
}

namespace TerminalService.Sdk
{
    public sealed class TaskCompletion
    {
        public Guid TaskId { get; set; }
        public string Method { get; set; }
        public TerminalTaskStatus Status { get; set; }
        public object Result { get; set; }
        public string ResultJson => JsonConvert.SerializeObject(Result);
    }

    // The cloud for the example and tests: CreateTask hands a task to its subscribers at once; completions go to Completions.
    public sealed class LocalTerminalService : ITerminalService, ITerminalServiceConfiguration, IDeviceService
    {
        private readonly Dictionary<string, List<Action<Guid, string>>> _subscribers = new Dictionary<string, List<Action<Guid, string>>>();
        private readonly Dictionary<Guid, string> _methods = new Dictionary<Guid, string>();
        private readonly IOperationService _operations;
        private readonly ILogger _logger;

        public LocalTerminalService(IOperationService operations, ILogger logger)
        {
            _operations = operations;
            _logger = logger;
        }

        public List<TaskCompletion> Completions { get; } = new List<TaskCompletion>();

        public Guid DeviceGuid => _operations.GetHostTerminal().Id;

        public Guid TryGetDeviceGuid() => DeviceGuid;

        public void SubscribeTaskCreated<T>(string method, Action<TerminalTask<T>> handler)
        {
            lock (_subscribers)
            {
                if (!_subscribers.TryGetValue(method, out var list))
                    _subscribers[method] = list = new List<Action<Guid, string>>();
                list.Add((id, json) => handler(new TerminalTask<T> { Id = id, Method = method, Payload = JsonConvert.DeserializeObject<T>(json) }));
            }
        }

        public Guid CreateTask(string method, string json)
        {
            var id = Guid.NewGuid();
            List<Action<Guid, string>> handlers;
            lock (_subscribers)
            {
                _methods[id] = method;
                handlers = _subscribers.TryGetValue(method, out var list) ? list.ToList() : new List<Action<Guid, string>>();
            }

            _logger.Information("Задача {Method} {TaskId} создана: {Payload}", method, id, json);
            if (handlers.Count == 0)
                _logger.Warning("Задачу {Method} {TaskId} некому выполнить", method, id);
            foreach (var handler in handlers)
            {
                try
                {
                    handler(id, json);
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Задача {Method} {TaskId} не выполнена: {Message}", method, id, e.Message);
                    TaskCompleteAsync(id, TerminalTaskStatus.Failed, new { ErrorMessage = e.Message });
                }
            }

            return id;
        }

        public Task TaskCompleteAsync<T>(Guid taskId, TerminalTaskStatus status, T result)
        {
            var completion = new TaskCompletion { TaskId = taskId, Status = status, Result = result };
            lock (_subscribers)
                completion.Method = _methods.TryGetValue(taskId, out var method) ? method : null;
            lock (Completions)
                Completions.Add(completion);
            _logger.Information("Задача {Method} {TaskId} завершена: {Status} {Result}", completion.Method, taskId, status, completion.ResultJson);
            return Task.CompletedTask;
        }
    }
}
