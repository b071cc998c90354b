/*
 * Handles a scanned quick check-in code for an order. The code is validated and its prefix
 * stripped, and the rest is looked up in SailPlay as a phone or as a card number. On an Ok
 * response the guest is attached to the order with the matching check-in type and the loyalty
 * screen is opened. Any failed check returns false before the order is touched.
 */
using Clients.SailPlay.Enums;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Wpf.Validators;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Plugin.App.Services;

/// <inheritdoc cref="IQuickCheckinService" />
public sealed class QuickCheckinService : IQuickCheckinService
{
    private readonly IValidateService _validateService;
    private readonly ISailPlayUserService _sailPlayUserService;
    private readonly IOrderUserService _orderUserService;
    private readonly IViewService _viewService;

    public QuickCheckinService(IValidateService validateService, ISailPlayUserService sailPlayUserService,
        IOrderUserService orderUserService, IViewService viewService)
    {
        _validateService = validateService;
        _sailPlayUserService = sailPlayUserService;
        _orderUserService = orderUserService;
        _viewService = viewService;
    }

    /// <inheritdoc />
    public bool TryHandleAndNavigate(string code, IOrder order, IViewManager viewManager, IOperationService operationService, IScreen hostScreen)
    {
        if (!_validateService.QuickCheckin(code))
        {
            return false;
        }

        // Cuts off as many characters as the prefix has, so "QC:12345" gives "12345".
        var value = code.Substring(QuickCheckinValidator.Prefix.Length);
        var byPhone = _validateService.Phone(value);
        // A value that does not validate as a phone is looked up as a card number, and the same
        // flag picks the check-in type below.
        var userData = byPhone ? _sailPlayUserService.GetUserDataByPhone(value) : _sailPlayUserService.GetUserData(value);
        // A null response also ends here, because a null Status is not equal to Ok.
        if (userData?.Status != ResponceStatus.Ok)
        {
            return false;
        }

        _orderUserService.AddUser(order, userData, byPhone ? CheckInType.Phone : CheckInType.Card, operationService);
        _viewService.NavigateToLoyalty(hostScreen, viewManager, operationService, order);
        return true;
    }
}
