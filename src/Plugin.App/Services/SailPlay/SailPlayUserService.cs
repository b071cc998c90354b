/*
 * Wraps the SailPlay users client to look up, create and tag guests by card or by phone. Every
 * response passes through GetData, which logs failures and returns null when SailPlay returned no
 * data. A check-in is recorded by adding the CheckInTag tag to the guest, and cancelled by
 * removing it. EnsureGuestCreated links an iikoFront order to SailPlay through the main phone of
 * the order's first customer, creating the guest when SailPlay does not know the phone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Plugin.App.Constants;
using Plugin.App.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Extensions;
using RestSharp;
using Serilog;

namespace Plugin.App.Services.SailPlay
{
    /// <inheritdoc cref="ISailPlayUserService" />
    public sealed class SailPlayUserService : ISailPlayUserService
    {
        private readonly IUsersClient _usersClient;
        private readonly IOperationService _operationService;
        private readonly ILogger _logger;

        public SailPlayUserService(IUsersClient usersClient, IOperationService operationService, ILogger logger)
        {
            _usersClient = usersClient;
            _operationService = operationService;
            _logger = logger;
        }

        public UserData GetUserData(string card) => GetData(_usersClient.GetUserInfo(ByCard(card)));

        public UserData GetUserDataByPhone(string phone) => GetData(_usersClient.GetUserInfo(ByPhone(phone)));

        public UserData CreateGuest(string phone, string card)
        {
            _logger.Information("Создание гостя SailPlay, телефон: {Phone}, карта: {Card}", phone, card);
            return GetData(_usersClient.AddUser(phone, card));
        }

        public bool EnsureGuestCreated(IOrder order)
        {
            // Only the first customer is used, and a default Guid means the order has no customer.
            var clientId = order.CustomerIds.FirstOrDefault();
            // The phone stays null when there is no customer, the client is not found, it has no
            // phones, or none of its phones is marked main.
            var phone = clientId == default
                ? null
                : _operationService.TryGetClientById(clientId)?.Phones?.FirstOrDefault(item => item.IsMain)?.Value;

            if (string.IsNullOrWhiteSpace(phone))
            {
                return false;
            }

            var userData = GetUserDataByPhone(phone);
            // Only USER_NOT_FOUND leads to creating the guest; no answer or any other status does
            // not.
            if (userData?.StatusCode == ResponceStatusCode.USER_NOT_FOUND)
            {
                userData = CreateGuest(phone, null);
            }

            // True only when the lookup or the creation ended with status Ok.
            return userData?.Status == ResponceStatus.Ok;
        }

        /// <summary>
        /// The tag methods discard the returned data; failures appear only in the log written by
        /// GetData.
        /// </summary>
        public void StartCheckInByCard(string card) => GetData(_usersClient.AddTags(ByCard(card), SailPlayConstants.CheckInTag));

        public void StartCheckInByPhone(string phone) => GetData(_usersClient.AddTags(ByPhone(phone), SailPlayConstants.CheckInTag));

        public void CancelCheckInByCard(string card) => GetData(_usersClient.DeleteTags(ByCard(card), SailPlayConstants.CheckInTag));

        public void CancelCheckInByPhone(string phone) => GetData(_usersClient.DeleteTags(ByPhone(phone), SailPlayConstants.CheckInTag));

        private static KeyValuePair<UserIdParam, object> ByCard(string card) => new(UserIdParam.Card, card);

        private static KeyValuePair<UserIdParam, object> ByPhone(string phone) => new(UserIdParam.Phone, phone);

        /// <summary>
        /// A missing response or missing data is logged as an error and gives null. A non-Ok status
        /// is logged as information, but the data is still returned, so callers have to check
        /// Status themselves.
        /// </summary>
        private UserData GetData(RestResponse<UserData> response)
        {
            if (response?.Data == null)
            {
                _logger.Error("SailPlay не ответил: {ErMsg}", response?.ErrorMessage);
                return null;
            }

            if (response.Data.Status != ResponceStatus.Ok)
            {
                _logger.Information("SailPlay: {StatusCode} {Message}", response.Data.StatusCode, response.Data.Message);
            }

            return response.Data;
        }
    }
}
