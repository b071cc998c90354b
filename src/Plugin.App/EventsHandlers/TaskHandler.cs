/*
 * Executes loyalty tasks pushed from the terminal service: a guest check-in on an order with an
 * optional bonus write-off, and a standalone bonus write-off. Both handlers look the order up by
 * Id and validate the payload. Each task then finishes through TaskCompleteAsync, either as
 * Completed with a result or as Failed with an error message via SendTaskFailedWithLog. Both paths
 * share ApplyWriteOff, which caps the requested bonuses at the maximum SailPlay reports before
 * adding them as provisional points.
 */
using System;
using Autofac;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models.Tasks;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;
using TerminalService.Sdk.Enums;
using TerminalService.Sdk.Interfaces;

namespace Plugin.App.EventsHandlers;

/// <summary>
/// Хэндлер тасков
/// </summary>
[Precreation]
public sealed class TaskHandler : IEventsHandler
{
    private readonly IOperationService _operationService;
    private readonly IOrderUserService _orderUserService;
    private readonly ISailPlayUserService _sailPlayUserService;
    private readonly IOrderDiscountService _orderDiscountService;
    private readonly ITerminalService _terminalService;
    private readonly ILogger _logger;
    private readonly ILifetimeScope _scope;

    /// <summary>
    /// Создаёт экземпляр класса <see cref="TaskHandler"/>
    /// </summary>
    public TaskHandler(ILifetimeScope scope,
                       IOperationService operationService,
                       ITerminalService terminalService,
                       IOrderUserService orderUserService,
                       ISailPlayUserService sailPlayUserService,
                       IOrderDiscountService orderDiscountService,
                       ILogger logger)
    {
        _scope = scope;
        _terminalService = terminalService;
        _operationService = operationService;
        _orderUserService = orderUserService;
        _sailPlayUserService = sailPlayUserService;
        _orderDiscountService = orderDiscountService;
        _logger = logger;

        // Each task name is bound to its own payload type and handler method.
        _terminalService.SubscribeTaskCreated<GuestCheckinPayload>("guest_checkin", OnCheckin);
        _terminalService.SubscribeTaskCreated<WriteOffPayload>("write_off_points", OnWriteOff);
    }

    /// <summary>
    /// Сервис работы с баллами.
    /// </summary>
    public ILoyaltySailPlayService LoyaltyService => _scope.Resolve<ILoyaltySailPlayService>();

    /// <summary>
    /// Any exception, including one from the SailPlay or discount calls, ends the task as Failed
    /// with the exception message.
    /// </summary>
    private void OnCheckin(TerminalService.Sdk.Models.Terminals.TerminalTask<GuestCheckinPayload> task)
    {
        try
        {
            var order = _operationService.GetOrderById(task.Payload.OrderId);

            if (order is null)
            {
                SendTaskFailedWithLog(task.Id, task.Method, $"Не удалось найти заказ по Id:{task.Payload.OrderId}");
                return;
            }

            Clients.SailPlay.Models.UserData userData;
            CheckInType checkInType;

            // A phone is used instead of a card when both are given, and whitespace-only values
            // count as missing.
            if (!string.IsNullOrWhiteSpace(task.Payload.GuestPhone))
            {
                userData = _sailPlayUserService.GetUserDataByPhone(task.Payload.GuestPhone);
                checkInType = CheckInType.Phone;
            }
            else if (!string.IsNullOrWhiteSpace(task.Payload.GuestCard))
            {
                userData = _sailPlayUserService.GetUserData(task.Payload.GuestCard);
                checkInType = CheckInType.Card;
            }
            else
            {
                SendTaskFailedWithLog(task.Id, task.Method, "Информация о госте не была передана, чекин не будет выполнен");
                return;
            }

            // The null-conditional check also treats a null response as a failure.
            if (userData?.Status != Clients.SailPlay.Enums.ResponceStatus.Ok)
            {
                SendTaskFailedWithLog(task.Id, task.Method, "Не удалось получить информацию о госте, чекин не будет выполнен");
                return;
            }

            _orderUserService.AddUser(order, userData, checkInType, _operationService);

            // Object initializers run in written order, so the write-off is applied before GetCalc
            // reads the order. WriteOffResult is null when no spend was requested.
            var checkinResult = new GuestCheckinResult
            {
                WriteOffResult = ApplyWriteOff(order, task.Payload.BonusesSpend, task.Payload.IsBonusesSpendMax),
                CalcData = LoyaltyService.GetCalc(order),
            };

            // The discount is rewritten only when the SailPlay discount computed from the
            // calculation differs from the one already on the order.
            if (_orderDiscountService.GetSailPlayDiscount(order, checkinResult.CalcData) !=
                _orderDiscountService.GetOrderDiscount(order))
            {
                _orderDiscountService.UpdateDiscount(order,
                                                     checkinResult.CalcData.Cart,
                                                     _orderDiscountService.GetSailPlayDiscount(order, checkinResult.CalcData),
                                                     _operationService,
                                                     true);
            }
            _terminalService.TaskCompleteAsync<GuestCheckinResult>(task.Id, TerminalTaskStatus.Completed, checkinResult);
        }
        catch (Exception e)
        {
            SendTaskFailedWithLog(task.Id, task.Method, e.Message);
        }
    }

    private void OnWriteOff(TerminalService.Sdk.Models.Terminals.TerminalTask<WriteOffPayload> task)
    {
        try
        {
            var order = _operationService.GetOrderById(task.Payload.OrderId);

            if (order is null)
            {
                SendTaskFailedWithLog(task.Id, task.Method, $"Не удалось найти заказ по Id:{task.Payload.OrderId}");
                return;
            }

            // Rejects a task that neither asks for the maximum nor names a positive amount, so
            // ApplyWriteOff never returns null on this path.
            if (task.Payload.IsBonusesSpendMax == false && task.Payload.BonusesSpend <= 0)
            {
                SendTaskFailedWithLog(task.Id, task.Method, "В теле запроса не было информации о списании");
                return;
            }

            var writeOffResult = ApplyWriteOff(order, task.Payload.BonusesSpend, task.Payload.IsBonusesSpendMax);

            _terminalService.TaskCompleteAsync(task.Id, TerminalTaskStatus.Completed, writeOffResult);
        }
        catch (Exception e)
        {
            SendTaskFailedWithLog(task.Id, task.Method, e.Message);
        }
    }

    /// <summary>
    /// Returns null only when no positive amount was requested and the maximum flag is off.
    /// Otherwise it returns the amount spent and any warning.
    /// </summary>
    private WriteOffResult? ApplyWriteOff(IOrder order, decimal bonusesSpend, bool isBonusesSpendMax)
    {
        // Re-reads the order by Id, so the maximum is computed on the order the operation service
        // returns now rather than on the object passed in.
        order = _operationService.GetOrderById(order.Id);

        var maxBonusesToSpend = LoyaltyService.GetPointsMax(order);
        string? warnMessage = null;

        // A positive request is capped at the maximum and the maximum flag is ignored. For
        // example, asking for 500 with 300 available spends 300, and a warning is logged and
        // returned. With no positive amount, the flag decides whether the maximum is spent.
        if (bonusesSpend > 0)
        {
            if (maxBonusesToSpend < bonusesSpend)
            {
                warnMessage = $"В таске списания запрошено большее количество бонусов ({bonusesSpend}) чем доступно ({maxBonusesToSpend})";
                bonusesSpend = maxBonusesToSpend;

                _logger.Error(warnMessage);
            }
        }
        else
        {
            if (isBonusesSpendMax)
            {
                bonusesSpend = maxBonusesToSpend;
            }
            else
            {
                return null;
            }
        }

        LoyaltyService.AddProvisionalPoints(bonusesSpend, order);

        return new WriteOffResult { BonusesSpend = bonusesSpend, WarnMessage = warnMessage };
    }

    /// <summary>
    /// Logs the failure through the WithoutSentry logger, then completes the task as Failed with
    /// the message in a TaskFailedResult.
    /// </summary>
    private void SendTaskFailedWithLog(Guid taskId, string taskName, string errorMessage)
    {
        _logger.WithoutSentry().Error("task {TaskName}, error message: {Message}", taskName, errorMessage);
        _terminalService.TaskCompleteAsync(taskId,
                                           TerminalTaskStatus.Failed,
                                           new TaskFailedResult { ErrorMessage = errorMessage });
    }

    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }
}
