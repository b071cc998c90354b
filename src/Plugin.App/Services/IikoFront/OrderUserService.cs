/*
 * Links loyalty-program users to front-office orders and their guests. The phone and card lookups
 * reload the order by id and read its first customer. GetUserData uses them to choose a check-in
 * type and fetch the remote user. AddUser finds or creates the local client, syncs its name and
 * email, and attaches it to the order or to every child order of a parent. It then starts the
 * remote check-in. Services are resolved once from the lifetime scope, while the operation service
 * is resolved on each use and also stands in whenever a caller passes null.
 */
using System;
using System.Linq;
using Autofac;
using Clients.SailPlay.Models;
using LazyCache;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Serilog;

namespace Plugin.App.Services.IikoFront
{
    public sealed class OrderUserService : IOrderUserService
    {
        private readonly ILogger _logger;
        private readonly IAppCache _appCache;
        private readonly ISailPlayUserService _userSailPlayService;
        private readonly IOrderProductCommentService _orderProductCommentService;
        private readonly ILocalCacheService _localCacheService;
        private readonly ISafeExternalDataService _safeExternalDataService;
        private readonly IValidateService _validateService;
        private readonly ILifetimeScope _scope;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly ICredentials _credentials;

        public OrderUserService(ILifetimeScope lifetimeScope)
        {
            _logger = lifetimeScope.Resolve<ILogger>();
            _localCacheService = lifetimeScope.Resolve<ILocalCacheService>();
            _appCache = lifetimeScope.Resolve<IAppCache>();
            _safeExternalDataService = lifetimeScope.Resolve<ISafeExternalDataService>();
            _userSailPlayService = lifetimeScope.Resolve<ISailPlayUserService>();
            _orderProductCommentService = lifetimeScope.Resolve<IOrderProductCommentService>();
            _credentials = lifetimeScope.Resolve<ICredentials>();
            _validateService = lifetimeScope.Resolve<IValidateService>();
            _configurationService = lifetimeScope.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
            _scope = lifetimeScope;
        }

        /// <summary>
        /// Resolved on every access rather than kept in a field, so each use gets whatever instance
        /// the scope supplies at that moment.
        /// </summary>
        private IOperationService OperationService => _scope.Resolve<IOperationService>();

        public string GetUserPhone(IOrder order)
        {
            // The order is re-read by id, so the current customers and client are used rather than
            // the instance passed in.
            order = OperationService.TryGetOrderById(order.Id);
            switch (order)
            {
                // Delivery orders take the main phone of their delivery client. A missing client
                // or phone list gives null.
                case IDeliveryOrder deliveryOrder:
                    {
                        var client = deliveryOrder.Client;
                        if (client == null)
                        {
                            return null;
                        }

                        var phones = client.Phones;
                        return phones?.FirstOrDefault(item => item.IsMain)?.Value;
                    }
                default:
                    // Only the first customer counts. Guid.Empty, which FirstOrDefault returns for
                    // an empty list, means the order has no guest.
                    var customerGuid = order.CustomerIds.FirstOrDefault();
                    if (customerGuid == default)
                    {
                        return null;
                    }

                    // Only a phone flagged as main is returned. A client whose phones are all
                    // non-main yields null.
                    var phone = OperationService.GetClientById(customerGuid).Phones.FirstOrDefault(item => item.IsMain)?.Value;
                    return phone;
            }
        }

        public string GetUserCard(IOrder order)
        {
            order = OperationService.TryGetOrderById(order.Id);
            var customerGuid = order.CustomerIds.FirstOrDefault();
            if (customerGuid == default)
            {
                return null;
            }

            var client = OperationService.GetClientById(customerGuid);
            // The card is returned only if the validator accepts it for the length range read from
            // the remote config on each call. Otherwise the result is null, as if there were no
            // card.
            return _validateService.Card(client.CardNumber, _configurationService.Get().RangeCountCharCardNumber) ? client.CardNumber : null;
        }

        public UserData GetUserData(IOrder order, bool forceRefreshCache = false)
        {
            CheckInType? checkInType = null;

            string card;
            string phone;

            try
            {
                phone = GetUserPhone(order);

                card = GetUserCard(order);

                // The check-in type is worked out from the order together with the phone and card
                // just found.
                checkInType = order.GetCheckinType(phone, card, _safeExternalDataService, _logger);

                // Null parts become empty text. For example, phone "123" with no card gives the
                // key "OrderUserService 123 " with a trailing space.
                var cacheKey = $"OrderUserService {phone} {card}";

                // Removing the key first makes GetOrAdd run the factory every time, so each call
                // queries the remote service afresh.
                _appCache.Remove(cacheKey);

                var userData = _appCache.GetOrAdd(cacheKey,
                    entry =>
                    {
                        // A zero lifetime is the default, so a null result is not kept. Only a
                        // found user gets the 120-second lifetime set below.
                        entry.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(0);
                        switch (checkInType)
                        {
                            case CheckInType.Card:
                                {
                                    var data = _userSailPlayService.GetUserData(card);

                                    if (data != null)
                                    {
                                        entry.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(120);
                                    }

                                    return data;
                                }

                            case CheckInType.Phone:
                                {
                                    var data = _userSailPlayService.GetUserDataByPhone(phone);

                                    if (data != null)
                                    {
                                        entry.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(120);
                                    }

                                    return data;
                                }

                            default:
                                // With no usable check-in type the factory throws. The outer catch
                                // logs it, so GetUserData returns null for this and any other
                                // failure.
                                throw new NullReferenceException("can't get user data");
                        }
                    });

                return userData;
            }
            catch (Exception exception)
            {
                _logger?.Information(exception, exception.Message);
                return null;
            }
        }

        public void AddUser(IOrder order, UserData userData, CheckInType checkInType, IOperationService operationService)
        {
            try
            {
                {
                    // Falls back to the scope's service when null. Client lookups and changes use
                    // this instance, but the order is re-read through the scope's one.
                    operationService ??= OperationService;

                    var client = GetIIkoClient(userData, operationService);

                    order = OperationService.TryGetOrderById(order.Id);

                    // The name is the first name plus the middle name when present. For example,
                    // "Ann" and "Lee" give "Ann Lee". Without a first name the default stays, even
                    // when a middle name exists.
                    var fullname = "Без имени";

                    if (!string.IsNullOrEmpty(userData.FirstName))
                    {
                        fullname = userData.FirstName;

                        if (!string.IsNullOrEmpty(userData.MiddleName))
                        {
                            fullname = userData.FirstName + " " + userData.MiddleName;
                        }
                    }

                    if (client == null)
                    {
                        // When no local client matches, one is created with a fresh id and the
                        // computed name. If the user has a phone, that phone becomes its single
                        // main number.
                        client = operationService.CreateClient(Guid.NewGuid(), fullname, userData.Phone == null ? null : new System.Collections.Generic.List<PhoneDto> { new PhoneDto { IsMain = true, PhoneValue = userData.Phone } }, userData.OriginUserId, DateTime.Now, _credentials);
                    }
                    else if (!client.Name.Equals(fullname, StringComparison.OrdinalIgnoreCase))
                    {
                        // The name comparison ignores case, so only real spelling differences
                        // cause a rename. The client is fetched again so later steps work with the
                        // renamed record.
                        operationService.ChangeClientName(fullname, client, _credentials);
                        client = GetIIkoClient(userData, operationService);
                    }

                    // The email is set only when it is absent from the client's list, using a
                    // case-sensitive match. The list passed holds just this address, marked main.
                    if (!string.IsNullOrEmpty(userData.Email) && client.Emails.All(x => !x.Value.Equals(userData.Email)))
                    {
                        try
                        {
                            if (!string.IsNullOrWhiteSpace(userData.Email))
                            {
                                operationService.ChangeClientEmails(new System.Collections.Generic.List<EmailDto> { new EmailDto { IsMain = true, EmailValue = userData.Email } }, client, _credentials);
                                client = GetIIkoClient(userData, operationService);
                            }
                        }
                        catch (Exception exception)
                        {
                            // A failed email change is logged and the client is reloaded.
                            // Attaching the guest still goes ahead.
                            _logger?.Error("Failed to add guest email: {ErrorMessage}", exception);
                            client = GetIIkoClient(userData, operationService);
                        }
                    }

                    _orderProductCommentService.AddCommentedProductToOrder(operationService, order, userData);

                    AddGuestToOrder(order, client, operationService);

                    // The check-in type is stored on the order before the remote check-in starts.
                    // If that remote call fails, the order stays marked.
                    order.SetCheckInType(checkInType, _safeExternalDataService, _logger);

                    // A card check-in sends OriginUserId and a phone check-in sends the phone. Any
                    // other type starts nothing remotely.
                    if (checkInType == CheckInType.Card)
                    {
                        _userSailPlayService.StartCheckInByCard(userData.OriginUserId);
                    }
                    else if (checkInType == CheckInType.Phone)
                    {
                        _userSailPlayService.StartCheckInByPhone(userData.Phone);
                    }
                }
            }
            catch (Exception)
            {
                // Any failure is shown to the cashier through the chosen operation service and
                // then rethrown. That service is already non-null, because it was set first.
                operationService.AddErrorMessage("Не удалось добавить клиента к заказу");
                throw;
            }
        }

        private void AddGuestToOrder(IOrder order, IClient client, IOperationService operationService = null)
        {

            try
            {
                operationService ??= OperationService;

                var parentOrderId = order.GetParentId(_safeExternalDataService, _localCacheService);

                var parentSailPlayOrder = parentOrderId.HasValue ? _localCacheService.Get<SailPlayOrder>("order", parentOrderId.Value) : null;

                // With no cached parent, or a parent without child orders, the client is attached
                // to this order alone. Otherwise it goes to every listed child, and the current
                // order is reached only if it is one of them.
                if (parentSailPlayOrder == null || !parentSailPlayOrder.ChildOrderIds.Any())
                {
                    SafeAddClientToOrder(operationService, order, client, _credentials);
                }
                else
                {
                    // The guest id is set on the object read from the local cache.
                    parentSailPlayOrder.CheckInGuest = client.Id;
                    foreach (var guid in parentSailPlayOrder.ChildOrderIds)
                    {
                        var orderById = operationService.GetOrderById(guid);

                        SafeAddClientToOrder(operationService, orderById, client, _credentials);

                        // Each child's external data is stamped with the parent id under the
                        // shared key.
                        _safeExternalDataService.SafeSetExternalData(OrderExtensions._extDataKey, parentSailPlayOrder.ParentOrderId.ToString(), orderById, false, _credentials);
                    }
                }
            }
            catch (Exception exception)
            {
                // Logged and rethrown, so AddUser's handler reports the failure.
                _logger?.Information(exception, "{0}", exception.Message);
                throw;
            }
        }

        public void DeleteUser(IOrder order, IOperationService operationService)
        {
            order = OperationService.TryGetOrderById(order.Id);
            var customerGuid = order.CustomerIds.FirstOrDefault();
            // Only the first customer is removed. An order without customers is left unchanged.
            if (customerGuid == default)
            {
                return;
            }

            var client = OperationService.TryGetClientById(customerGuid);

            order = OperationService.TryGetOrderById(order.Id);

            // The scope's service does the lookups, but the removal goes through the service
            // passed in.
            operationService.RemoveOrderClient(order, client, _credentials);
        }

        public bool OrderHasClient(IOrder order, IOperationService operationService = null)
        {
            operationService ??= OperationService;
            order = operationService.TryGetOrderById(order.Id);
            var customerGuid = order.CustomerIds.FirstOrDefault();
            // True when the reloaded order lists a non-empty first customer id.
            return customerGuid != default;
        }

        private void SafeAddClientToOrder(IOperationService os, IOrder order, IClient client, ICredentials credentials)
        {
            try
            {
                // Reloaded so the add works on the current version of the order.
                order = os.GetOrderById(order.Id);
                os.AddClientToOrder(order, client, credentials);
            }
            catch (EntityAlreadyInUseException)
            {
                // When the order is already in use, the add is retried inside an edit of the
                // current order. It uses that edit session's own operation service, Item2.
                OperationService.TryEditCurrentOrder(
                    args =>
                    {
                        order = args.Item2.TryGetOrderById(order.Id);
                        args.Item2.AddClientToOrder(order, client, credentials);
                        order = args.Item2.TryGetOrderById(order.Id);
                    });
            }
        }

        public IClient GetOrderClient(IOrder order, IOperationService operationService = null)
        {
            operationService ??= OperationService;
            order = operationService.TryGetOrderById(order.Id);
            // Unlike the other lookups, this one guards a missing order or customer list and
            // returns null instead of failing.
            if (order == null)
            {
                return null;
            }
            if (order.CustomerIds == null)
            {
                return null;
            }
            var customerGuid = order.CustomerIds.FirstOrDefault();
            if (customerGuid == default(Guid))
            {
                return null;
            }
            return operationService.TryGetClientById(customerGuid);
        }

        private IClient GetIIkoClient(UserData userData, IOperationService operationService)
        {
            // Without a remote user id the client is matched by phone. With one, the first client
            // whose card-number field matches that id is used.
            if (string.IsNullOrWhiteSpace(userData.OriginUserId))
            {
                return operationService.TryGetClientByPhone(userData.Phone, _credentials);
            }
            else
            {
                return operationService.SearchClients(userData.OriginUserId, _credentials, SearchType.All, ClientFields.CardNumber).FirstOrDefault();
            }
        }
    }
}
