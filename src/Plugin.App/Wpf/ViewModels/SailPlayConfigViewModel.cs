/*
 * Settings screen for the SailPlay plug-in. The constructor copies the loaded configuration into
 * bindable properties, using empty objects when the account or the order handling rule is missing.
 * Save checks the server address, the credentials unless the plug-in is disabled, and the
 * card-length rule, then writes a changed copy through the configuration service and closes the
 * window. Validation failures set an error status and keep the window open.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using Clients.SailPlay.Models;
using Newtonsoft.Json;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Controls;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Serilog;

namespace Plugin.App.Wpf.ViewModels
{
    /// <summary> Окно настроек плагина SailPlay </summary>
    public class SailPlayConfigViewModel : DialogViewModel
    {
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        /// <summary>
        /// Configuration as loaded at construction; it is only read afterwards, and Save edits a
        /// copy of it.
        /// </summary>
        private readonly SailPlayPluginConfig                             _config;

        private const string DefaultStatusMessage = "Измените настройки и нажмите «Сохранить».";

        public SailPlayConfigViewModel(ILogger logger, RemoteConfigurationService<SailPlayPluginConfig> configurationService, IScreen screen)
            : base(logger, screen)
        {
            _configurationService = configurationService;
            StatusMessage         = DefaultStatusMessage;

            _config = configurationService.Get();
            // Null sections become new objects, so each property below gets null or false instead
            // of throwing.
            var account = _config.FirstSailPlayAccount ?? new SailPlayConfig();
            var rule    = _config.OrderHandlingRule ?? new OrderHandlingRule();
            Server                       = account.Server;
            StoreDepartmentId            = account.StoreDepartmentId;
            StoreDepartmentKey           = account.StoreDepartmentKey;
            PinCode                      = account.PinCode;
            PluginDisabled               = _config.PluginDisabled;
            SkipActionChoice             = _config.SkipActionChoice;
            RegistrationEnabled          = _config.RegistrationEnabled;
            IsAcceptManualCheckIn        = _config.IsAcceptManualCheckIn;
            SelfCheckInEnabled           = _config.SelfCheckInEnabled;
            SendNomenclatureById         = _config.SendNomenclatureById;
            DarkMode                     = _config.DarkMode;
            // Kept as text; Save accepts it only as a number or a dash range.
            RangeCountCharCardNumber     = _config.RangeCountCharCardNumber;
            SendingHallOrders            = rule.SendingHallOrders;
            SendingDeliveryOrders        = rule.SendingDeliveryOrders;
            SendingDeliveryWithoutSource = rule.SendingDeliveryWithoutSource;
            // Sources are edited as one comma-separated line, and Save splits it back; a null list
            // shows as an empty field.
            SourcesForSending            = string.Join(", ", rule.SourcesForSendig ?? Enumerable.Empty<string>());

            SaveCommand  = ReactiveCommand.CreateFromObservable(() => Start(Save));
            CloseCommand = ReactiveCommand.CreateFromObservable(() => Start(CloseWindow));

            SaveCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)).DisposeWith(_disposables);
            CloseCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)).DisposeWith(_disposables);
        }

        public override string UrlPathSegment => "SailPlayConfigView";

        [Reactive] public string Server { get; set; }
        [Reactive] public string StoreDepartmentId { get; set; }
        [Reactive] public string StoreDepartmentKey { get; set; }
        [Reactive] public string PinCode { get; set; }
        [Reactive] public bool PluginDisabled { get; set; }
        [Reactive] public bool SkipActionChoice { get; set; }
        [Reactive] public bool RegistrationEnabled { get; set; }
        [Reactive] public bool IsAcceptManualCheckIn { get; set; }
        [Reactive] public bool SelfCheckInEnabled { get; set; }
        [Reactive] public bool SendNomenclatureById { get; set; }
        [Reactive] public bool DarkMode { get; set; }
        [Reactive] public string RangeCountCharCardNumber { get; set; }
        [Reactive] public bool SendingHallOrders { get; set; }
        [Reactive] public bool SendingDeliveryOrders { get; set; }
        [Reactive] public bool SendingDeliveryWithoutSource { get; set; }
        [Reactive] public string SourcesForSending { get; set; }

        public ReactiveCommand<Unit, Unit> SaveCommand { get; }
        public ReactiveCommand<Unit, Unit> CloseCommand { get; }

        /// <summary>
        /// Any error routed here after the base handling shows the save-failure text, whatever step
        /// raised it.
        /// </summary>
        protected override void OnError(Exception e)
        {
            base.OnError(e);
            SetStatus(StatusPanelState.Error, "Не удалось сохранить настройки.");
        }

        private void Save()
        {
            var server = Server?.Trim();
            if (string.IsNullOrEmpty(server) || !Regex.IsMatch(server, @"^https?://\S+$"))
            {
                SetStatus(StatusPanelState.Error, "Укажите адрес сервера SailPlay, например https://sailplay.ru");
                return;
            }

            // Department id, key and pin are required only while the plug-in is enabled;
            // whitespace-only values count as missing.
            if (!PluginDisabled && new[] { StoreDepartmentId, StoreDepartmentKey, PinCode }.Any(string.IsNullOrWhiteSpace))
            {
                SetStatus(StatusPanelState.Error, "Укажите идентификатор и ключ отделения и пин-код SailPlay.");
                return;
            }

            var range = RangeCountCharCardNumber?.Trim();
            // Accepts digits or digits-dash-digits, e.g. "10" or "8-12"; "8-", "8 - 12" and "ten"
            // fail. Only the form is checked.
            if (string.IsNullOrEmpty(range) || !Regex.IsMatch(range, @"^\d+(-\d+)?$"))
            {
                SetStatus(StatusPanelState.Error, "Количество символов карты: число или диапазон через дефис, например 10 или 8-12.");
                return;
            }

            // Копия, чтобы не менять загруженные настройки до сохранения; прочие поля остаются как были
            var config = JsonConvert.DeserializeObject<SailPlayPluginConfig>(JsonConvert.SerializeObject(_config));
            // The copy may have no account section, so one is created before its fields are set.
            config.FirstSailPlayAccount ??= new SailPlayConfig();
            config.FirstSailPlayAccount.Server             = server;
            // Trimmed on save; a null field stays null.
            config.FirstSailPlayAccount.StoreDepartmentId  = StoreDepartmentId?.Trim();
            config.FirstSailPlayAccount.StoreDepartmentKey = StoreDepartmentKey?.Trim();
            config.FirstSailPlayAccount.PinCode            = PinCode?.Trim();
            config.PluginDisabled                          = PluginDisabled;
            config.SkipActionChoice                        = SkipActionChoice;
            config.RegistrationEnabled                     = RegistrationEnabled;
            config.IsAcceptManualCheckIn                   = IsAcceptManualCheckIn;
            config.SelfCheckInEnabled                      = SelfCheckInEnabled;
            config.SendNomenclatureById                    = SendNomenclatureById;
            config.DarkMode                                = DarkMode;
            // Stored trimmed, as validated above.
            config.RangeCountCharCardNumber                = range;
            // The rule is rebuilt from the form rather than edited in place; splitting " Hall,
            // ,Delivery " yields ["Hall", "Delivery"], because the split drops empty pieces and
            // the Where drops ones left blank after Trim.
            config.OrderHandlingRule = new OrderHandlingRule
            {
                SendingHallOrders            = SendingHallOrders,
                SendingDeliveryOrders        = SendingDeliveryOrders,
                SendingDeliveryWithoutSource = SendingDeliveryWithoutSource,
                SourcesForSendig             = (SourcesForSending ?? string.Empty)
                                               .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                               .Select(source => source.Trim())
                                               .Where(source => source.Length > 0)
                                               .ToList()
            };

            // Closing follows only a completed Save; if saving throws, CloseWindow is not reached
            // and the window stays open.
            _configurationService.Save(config);
            _logger.Information("Настройки SailPlay сохранены");
            CloseWindow();
        }
    }
}
