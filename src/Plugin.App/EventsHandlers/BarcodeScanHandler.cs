/*
 * Handles a barcode scanned while an order is being edited. The scanned value is treated as a
 * guest phone number or a loyalty card, and the matching SailPlay guest is attached to the order.
 * The constructor resolves all services once from the lifetime scope, and its single event
 * subscription lasts until Dispose. Each scan passes through these steps in order: the plugin
 * switch, the quick check-in validation, then the guest lookup (which creates the guest when
 * SailPlay reports the user missing). The last step adds the guest to the order and clears the
 * manual check-in flag.
 */
using System;
using System.Reactive.Disposables;
using Autofac;
using Clients.SailPlay.Enums;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Validators;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.EventsHandlers;

[Precreation]
public sealed class BarcodeScanHandler : IEventsHandler
{
    private readonly IDisposable _subscription;
    private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
    private readonly INotificationService _notificationService;
    private readonly IOperationService _operationService;
    private readonly ISailPlayUserService _sailPlayUserService;
    private readonly IOrderUserService _orderUserService;
    private readonly IValidateService _validateService;
    private readonly ICredentials _credentials;
    private readonly ILogger _logger;
    private readonly ILifetimeScope _scope;

    public BarcodeScanHandler(ILifetimeScope lifetimeScope)
    {
        _scope = lifetimeScope;
        _configurationService = lifetimeScope.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
        _notificationService = lifetimeScope.Resolve<INotificationService>();
        _operationService = lifetimeScope.Resolve<IOperationService>();
        _sailPlayUserService = lifetimeScope.Resolve<ISailPlayUserService>();
        _orderUserService = lifetimeScope.Resolve<IOrderUserService>();
        _validateService = lifetimeScope.Resolve<IValidateService>();
        _credentials = lifetimeScope.Resolve<ICredentials>();
        _logger = lifetimeScope.Resolve<ILogger>();

        // The subscription is held in a CompositeDisposable so that Dispose can release it. Scans
        // are handled only between construction and Dispose.
        _subscription = new CompositeDisposable
        {
            _notificationService.OrderEditBarcodeScanned.Subscribe(OnBarcodeScanned)
        };
    }

    /// <summary>
    /// This service is resolved from the scope on every access instead of being kept in a field.
    /// </summary>
    public ILoyaltySailPlayService LoyaltyService => _scope.Resolve<ILoyaltySailPlayService>();

    /// <summary>
    /// Returns true only when a guest was attached to the order. Every other outcome returns false:
    /// a disabled plugin, a quick check-in match, an unrecognised value, a failed lookup or an
    /// exception.
    /// </summary>
    private bool OnBarcodeScanned((string barcode, Resto.Front.Api.Data.Orders.IOrder order, IOperationService operationService, IViewManager viewManager) arg)
    {
        if (_configurationService.Get().PluginDisabled)
        {
            return false;
        }

        try
        {
            // When the quick check-in validation accepts the barcode, this handler does nothing
            // more and returns false.
            if (_validateService.QuickCheckin(arg.barcode))
            {
                return false;
            }

            var phoneValidator = new PhoneValidator();
            var cardValidator = new CardNumberValidator();
            var phone = phoneValidator.Validate(arg.barcode);
            var card = cardValidator.Validate(arg.barcode);

            Clients.SailPlay.Models.UserData? userData;
            string? phoneNumber = null;
            string? cardNumber = null;
            CheckInType checkInType;

            // The phone check runs before the card check, so a value that passes both validators
            // is looked up as a phone. Only the matching number is stored; the other one stays
            // null.
            if (phone.IsValid)
            {
                arg.viewManager.ChangeProgressBarMessage("Получение информации о пользователе через номер телефона.");
                userData = _sailPlayUserService.GetUserDataByPhone(arg.barcode);
                phoneNumber = arg.barcode;

                checkInType = CheckInType.Phone;
            }
            else if (card.IsValid)
            {
                arg.viewManager.ChangeProgressBarMessage("Получение информации о пользователе через номер карты.");
                userData = _sailPlayUserService.GetUserData(arg.barcode);
                cardNumber = arg.barcode;

                checkInType = CheckInType.Card;
            }
            else
            {
                _operationService.AddErrorMessage($"Значение '{arg.barcode}' не было определено как телефон или карта.");
                return false;
            }

            if (userData is not null && userData.StatusCode == ResponceStatusCode.USER_NOT_FOUND)
            {
                // A guest missing in SailPlay is created from whichever of phone or card was
                // scanned, with the other argument null. The new response then goes through the
                // same status check below.
                userData = _sailPlayUserService.CreateGuest(phoneNumber, cardNumber);
            }

            if (userData is null || userData.Status != ResponceStatus.Ok)
            {
                _operationService.AddErrorMessage("Не удалось получить информацию о госте.");
                return false;
            }

            _orderUserService.AddUser(arg.order, userData, checkInType, arg.operationService);

            // This runs after AddUser and clears the by-hand check-in mark, since the guest came
            // from a scan.
            arg.order.SetCheckInByHand(false, arg.operationService, _credentials, _logger);

            return true;
        }
        catch (Exception ex)
        {
            // Exceptions are logged and turned into false, so they do not escape the event
            // handler.
            _logger?.Error(ex, ex.Message);

            return false;
        }
    }

    public void Dispose()
    {
        _subscription.Dispose();
        GC.SuppressFinalize(this);
    }
}
