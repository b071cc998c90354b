/*
 * Shows the guest attached to an order with their SailPlay points, lets the cashier set how many
 * points to write off, and applies promo codes from the guest's offers. The constructor wires each
 * action as a command run through the base Start and fires LoadCommand at once, so Load fills the
 * bound properties as soon as the screen is built. Load fetches the guest, the write-off ceiling,
 * the points already queued and the offers. WriteOff relies on the PointsMax that Load set, and
 * ApplyOffer hands a chosen offer's promo code to the coupon service. Errors inside each action
 * are logged and turned into a status message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Params;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.Sdk.Wpf.Controls;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Wpf.ViewModels
{
    /// <summary> Бонусы и акции: гость заказа, его баллы, списание баллов и предложения гостю </summary>
    public class LoyaltyViewModel : DialogViewModel
    {
        private readonly IOrderUserService       _orderUserService;
        private readonly ILoyaltySailPlayService _loyaltySailPlayService;
        private readonly IOrderCouponService     _couponService;
        private readonly IOperationService       _operationService;
        private readonly IOrder                  _order;

        /// <summary>
        /// Used as the prompt once data has loaded and as the error text when WriteOff gets an
        /// empty amount.
        /// </summary>
        private const string DefaultStatusMessage = "Введите количество баллов для списания.";

        public LoyaltyViewModel(ILogger logger,
                                IOrderUserService orderUserService,
                                ILoyaltySailPlayService loyaltySailPlayService,
                                IOrderCouponService couponService,
                                IOperationService operationService,
                                IOrder order,
                                IScreen screen)
            : base(logger, screen)
        {
            _orderUserService       = orderUserService;
            _loyaltySailPlayService = loyaltySailPlayService;
            _couponService          = couponService;
            _operationService       = operationService;
            _order                  = order;
            // Shown until Load replaces it with a warning, an error or the default prompt.
            StatusMessage           = "Получение информации о госте и баллах.";

            // Back is enabled only while the router's stack holds more than one view, so there is
            // somewhere to return to.
            var canBack = this.WhenAnyValue(x => x.HostScreen.Router.NavigationStack.Count).Select(count => count > 1);

            LoadCommand        = ReactiveCommand.CreateFromObservable(() => Start(Load));
            WriteOffCommand    = ReactiveCommand.CreateFromObservable(() => Start(WriteOff));
            ToPayCommand       = ReactiveCommand.CreateFromObservable(() => Start(CloseWindow));
            BackCommand        = ReactiveCommand.CreateFromObservable(() => Start(NavigateBack), canBack);
            ApplyOfferCommand  = ReactiveCommand.CreateFromObservable<PreferenceItem, Unit>(offer => Start(() => ApplyOffer(offer)));

            // Each command's failures are logged here; ReactiveUI sends exceptions from a command
            // whose ThrownExceptions nobody observes to its default handler instead.
            foreach (var command in new IHandleObservableErrors[] { LoadCommand, WriteOffCommand, ToPayCommand, BackCommand, ApplyOfferCommand })
                command.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)).DisposeWith(_disposables);

            // Loading starts during construction; the subscription is tied to _disposables so it
            // ends with the view model.
            LoadCommand.Execute().Subscribe().DisposeWith(_disposables);
        }

        public override string UrlPathSegment => "LoyaltyView";

        [Reactive] public string GuestName { get; set; }
        [Reactive] public string GuestPhone { get; set; }
        [Reactive] public decimal Points { get; set; }
        [Reactive] public decimal PointsMax { get; set; }
        [Reactive] public decimal ProvisionalPoints { get; set; }
        [Reactive] public string PointsToSpend { get; set; }
        [Reactive] public List<PreferenceItem> Offers { get; set; }

        public ReactiveCommand<Unit, Unit> LoadCommand { get; }
        public ReactiveCommand<Unit, Unit> WriteOffCommand { get; }
        public ReactiveCommand<Unit, Unit> ToPayCommand { get; }
        public ReactiveCommand<Unit, Unit> BackCommand { get; }
        public ReactiveCommand<PreferenceItem, Unit> ApplyOfferCommand { get; }

        private void Load()
        {
            try
            {
                var userData = _orderUserService.GetUserData(_order, true);
                // Without an Ok guest response nothing else is fetched, so PointsMax stays 0 and
                // WriteOff then rejects every positive amount.
                if (userData == null || userData.Status != ResponceStatus.Ok)
                {
                    SetStatus(StatusPanelState.Warning, "Гость не добавлен в заказ: баллы списать нельзя.");
                    return;
                }

                var pointsMax   = _loyaltySailPlayService.GetPointsMax(_order);
                var provisional = _loyaltySailPlayService.GetProvisionalPoints(_order);
                // Offers are looked up by the guest's phone, not by the order.
                var offers      = _loyaltySailPlayService.GetPreference(new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, userData.Phone));
                // Bound properties are set inside Dispatcher.Invoke; if Dispatcher is null the
                // block is skipped and the screen keeps its old values.
                Dispatcher?.Invoke(() =>
                {
                    Offers            = offers;
                    // string.Join treats a null name as empty and Trim drops the leftover space,
                    // so FirstName "Anna" with LastName null gives "Anna".
                    GuestName         = string.Join(" ", userData.FirstName, userData.LastName).Trim();
                    GuestPhone        = userData.Phone;
                    Points            = userData.Points;
                    PointsMax         = pointsMax;
                    ProvisionalPoints = provisional;
                    // Prefills the input with the points already queued for write-off, for example
                    // 150.5 becomes "150.5" in invariant form; 0 leaves the field empty.
                    PointsToSpend     = provisional > 0 ? provisional.ToString(CultureInfo.InvariantCulture) : string.Empty;
                    PanelState        = StatusPanelState.Neutral;
                    StatusMessage     = DefaultStatusMessage;
                });
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
                SetStatus(StatusPanelState.Error, "Не удалось получить информацию о госте.");
            }
        }

        private void WriteOff()
        {
            try
            {
                var text = PointsToSpend?.Trim();
                if (string.IsNullOrEmpty(text))
                {
                    SetStatus(StatusPanelState.Error, DefaultStatusMessage);
                    return;
                }

                // A comma is swapped for a dot before invariant parsing, so "12,5" reads as 12.5;
                // negatives and non-numbers are refused, while 0 passes.
                if (!decimal.TryParse(text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var points) || points < 0)
                {
                    SetStatus(StatusPanelState.Error, $"Значение '{text}' не является количеством баллов.");
                    return;
                }

                // The ceiling comes from the last Load, so with PointsMax 300 an input of 301 is
                // refused.
                if (points > PointsMax)
                {
                    SetStatus(StatusPanelState.Error, $"Можно списать не более {PointsMax:0.##} баллов.");
                    return;
                }

                // The amount shown afterwards is read back from the service rather than taken from
                // the input.
                _loyaltySailPlayService.AddProvisionalPoints(points, _order);
                var provisional = _loyaltySailPlayService.GetProvisionalPoints(_order);
                Dispatcher?.Invoke(() => ProvisionalPoints = provisional);
                // The 0.## format drops trailing zeros, so 12.50 shows as 12.5.
                SetStatus(StatusPanelState.Success, $"К списанию {provisional:0.##} баллов.");
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
                SetStatus(StatusPanelState.Error, "Не удалось списать баллы.");
            }
        }

        private void ApplyOffer(PreferenceItem offer)
        {
            try
            {
                // The message shows the value AddCoupon returns, not offer.PromoCode.
                var coupon = _couponService.AddCoupon(_order, offer.PromoCode, _operationService);
                SetStatus(StatusPanelState.Success, $"Промокод {coupon} был добавлен.");
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
                SetStatus(StatusPanelState.Error, $"Не удалось применить промокод {offer.PromoCode}.");
            }
        }
    }
}
