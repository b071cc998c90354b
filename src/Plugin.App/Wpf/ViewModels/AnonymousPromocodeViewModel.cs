using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Plugin.App.Interfaces;
using Plugin.App.Services.SailPlay;
using Plugin.Sdk.Wpf.Controls;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Wpf.ViewModels
{
    /// <summary> Промокод без привязки к гостю </summary>
    public class AnonymousPromocodeViewModel : DialogViewModel
    {
        private readonly ILoyaltySailPlayService _loyaltySailPlayService;
        private readonly IOrderCouponService     _couponService;
        private readonly IOperationService       _operationService;
        private readonly IOrder                  _order;

        private const string DefaultStatusMessage = "Введите промокод, чтобы применить его к заказу.";

        public AnonymousPromocodeViewModel(ILogger logger,
                                           ILoyaltySailPlayService loyaltySailPlayService,
                                           IOrderCouponService couponService,
                                           IOperationService operationService,
                                           IOrder order,
                                           IScreen screen)
            : base(logger, screen)
        {
            _loyaltySailPlayService = loyaltySailPlayService;
            _couponService          = couponService;
            _operationService       = operationService;
            _order                  = order;
            StatusMessage           = DefaultStatusMessage;

            // Back is enabled only when something sits beneath this screen on the router stack,
            // meaning the count is at least 2.
            var canBack = this.WhenAnyValue(x => x.HostScreen.Router.NavigationStack.Count).Select(count => count > 1);

            // Apply runs on a task-pool thread through Start. Status changes reach the UI only
            // through SetStatus, which uses the dispatcher.
            ApplyCommand = ReactiveCommand.CreateFromObservable(() => Start(Apply));
            BackCommand  = ReactiveCommand.CreateFromObservable(() => Start(NavigateBack), canBack);

            // Errors that escape the command pipeline are only logged. Errors thrown inside Apply
            // are already caught by Run and shown through OnError.
            ApplyCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)).DisposeWith(_disposables);
            BackCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)).DisposeWith(_disposables);
        }

        public override string UrlPathSegment => "AnonymousPromocodeView";

        [Reactive] public string Promocode { get; set; }

        public ReactiveCommand<Unit, Unit> ApplyCommand { get; }
        public ReactiveCommand<Unit, Unit> BackCommand { get; }

        private void Apply()
        {
            // Trimming makes a blank input count as empty. The trimmed text is what gets checked
            // and added.
            var code = Promocode?.Trim();
            if (string.IsNullOrEmpty(code))
            {
                SetStatus(StatusPanelState.Error, DefaultStatusMessage);
                return;
            }

            SetStatus(StatusPanelState.Neutral, $"Проверка промокода {code}.");
            // Any status other than Ok and NotAvailable is reported as "not found".
            switch (_loyaltySailPlayService.CheckPromocode(code))
            {
                case LoyaltySailPlayService.PromocodeStatus.Ok:
                    try
                    {
                        // Only a code with status Ok reaches the order. A failure here is logged
                        // and shown as a status, so it never reaches OnError.
                        var coupon = _couponService.AddCoupon(_order, code, _operationService);
                        SetStatus(StatusPanelState.Success, $"Промокод {coupon} был добавлен.");
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "Не удалось добавить промокод {Promocode}: {ErMsg}", code, e.Message);
                        SetStatus(StatusPanelState.Error, $"Не удалось добавить промокод {code} к заказу.");
                    }
                    break;
                case LoyaltySailPlayService.PromocodeStatus.NotAvailable:
                    SetStatus(StatusPanelState.Error, $"Промокод {code} не доступен.");
                    break;
                default:
                    SetStatus(StatusPanelState.Error, $"Промокод {code} не был найден.");
                    break;
            }
        }
    }
}
