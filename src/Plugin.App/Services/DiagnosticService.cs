/*
 * Runs five health checks for the loyalty integration and reports each one as a diagnostic item.
 * The checks cover whether the discount and point payment types exist, whether the plugin user's
 * PIN authenticates, whether the loyalty server answers over HTTP, and whether the configured
 * account can log in. GetDiagnosticItems calls the private checks in a fixed order, and each check
 * builds its own item with a key, a success flag and a UTC time. It then stamps shared identity
 * fields onto every item and passes each one to the processing service before returning the list.
 */
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Helpers;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using RestSharp;
using TerminalService.Sdk.Interfaces;
using Newtonsoft.Json;
using LazyCache;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Extensions;
using Serilog;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Exceptions;
using System;
using System.Collections.Generic;

using Clients.SailPlay.ResponceContent;
using Clients.SailPlay.Interfaces;
using Autofac;
using Microsoft.Extensions.Caching.Memory;
using Plugin.App.Models;
using Plugin.Sdk.Models;
using TerminalMonitoring.Sdk.Interfaces;
using TerminalMonitoring.Sdk.Models;

// ReSharper disable ForCanBeConvertedToForeach
// ReSharper disable LocalVariableHidesMember
// ReSharper disable SimplifyLinqExpressionUseAll
// ReSharper disable ArgumentsStyleNamedExpression
// ReSharper disable InvertIf
// ReSharper disable ArrangeModifiersOrder

namespace Plugin.App.Services
{
    /// <inheritdoc />
    public class DiagnosticService : IDiagnosticService
    {
        private readonly IOperationService _operationService;
        private readonly IGeneralConstantsService _constantsService;
        private readonly IOrderPaymentService _orderPaymentService;
        /// <summary>
        /// Both Get and Load are used here: the host check reads the account through Get, while the
        /// token check calls Load before building a new login client.
        /// </summary>
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly ITerminalServiceConfiguration _terminalServiceConfiguration;
        private readonly IDiagnosticItemProcessingService _diagnosticItemProcessingService;
        /// <summary>
        /// Injected login client, used only in the token check; its login status is compared with
        /// that of a newly resolved client, and a mismatch is reported as a changed configuration.
        /// </summary>
        private readonly ILoginClient _loginClient;

        public DiagnosticService(IOperationService operationService, IGeneralConstantsService constantsService, 
            IOrderPaymentService orderPaymentService, RemoteConfigurationService<SailPlayPluginConfig> configurationService, 
            ITerminalServiceConfiguration terminalServiceConfiguration, IDiagnosticItemProcessingService diagnosticItemProcessingService, 
            ILoginClient loginClient)
        {
            _operationService = operationService;
            _constantsService = constantsService;
            _orderPaymentService = orderPaymentService;
            _configurationService = configurationService;
            _terminalServiceConfiguration = terminalServiceConfiguration;
            _diagnosticItemProcessingService = diagnosticItemProcessingService;
            _loginClient = loginClient;
        }

        /// <inheritdoc />
        public IEnumerable<TerminalMonitoring.Sdk.Models.DiagnosticItem> GetDiagnosticItems()
        {
            // The checks run one after another on the calling thread, and the host and token
            // checks make network calls. An exception from a check without its own catch ends the
            // whole method before any item is accepted. Only the host check and the plugin user
            // check have their own catch.
            var diagnosticItems = new List<TerminalMonitoring.Sdk.Models.DiagnosticItem>
            {
                CheckDiscountPaymentType(),
                CheckPointPaymentType(),
                CheckPluginUser(),
                CheckHostAccess(),
                CheckTokenAccess()
            };

            // Identity fields are set here rather than in each check, so every call produces fresh
            // Guids and AcceptModel receives the fully stamped item.
            foreach (var item in diagnosticItems)
            {
                item.Id = Guid.NewGuid();
                item.TerminalId = _terminalServiceConfiguration.DeviceGuid;
                item.ComponentKey = _constantsService.ComponentKey;
                _diagnosticItemProcessingService.AcceptModel(item);
            }

            return diagnosticItems;
        }

        #region [CheckHostAccess]

        /// <summary> Проверка доступа к хосту SailPlay </summary>
        private DiagnosticItem CheckHostAccess()
        {
            var key = "host_access";
            // The item starts as a success; only a zero status code or an exception turns it into
            // a failure.
            var diagnosticItem = new DiagnosticItem
            {
                Description = String.Empty,
                Success = true,
                DiagnosticKey = key,
                ExecutionTime = DateTimeOffset.UtcNow
            };

            try
            {
                var config = _configurationService.Get().FirstSailPlayAccount;
                // Sends a GET to the root path of the first account's server. Any HTTP answer,
                // even 404 or 500, counts as reachable, because only status 0 is treated as a
                // failure.
                var client = new RestClient(config.Server);
                var request = new RestRequest("/");
                var result = client.Execute(request);

                // RestSharp reports status code 0 when no HTTP response was received at all, for
                // example when the connection fails.
                if (result.StatusCode == 0)
                {
                    diagnosticItem.Success = false;
                    diagnosticItem.Description = "Хост SailPlay недоступен, проверьте доступ к сети интернет.";
                }
            }
            catch (Exception ex)
            {
                diagnosticItem.Success = false;
                // Any exception, including one raised while reading the configuration, is reported
                // with its raw message.
                diagnosticItem.Description = ex.Message;
            }

            return diagnosticItem;
        }

        #endregion

        #region [CheckTokenAccess]

        /// <summary> Проверка доступа по токену </summary>
        private DiagnosticItem CheckTokenAccess()
        {
            // Nothing in this check is wrapped in try/catch. A failure while loading
            // configuration, resolving the client or logging in propagates out of
            // GetDiagnosticItems.
            var key = "config_validation";
            var config = _configurationService.Load();
            // Resolves a new login client from the container and passes the first account from the
            // just-loaded configuration as the named parameter sailPlayConfig.
            var loginClient = PluginContext.Container.Resolve<ILoginClient>(new Autofac.NamedParameter("sailPlayConfig", config.FirstSailPlayAccount));
            var diagnosticResult = new DiagnosticItem
            {
                Description = string.Empty,
                Success = true,
                DiagnosticKey = key,
                ExecutionTime = DateTimeOffset.UtcNow
            };

            // The branches below are tested in order and the first match wins. They check for no
            // response, then an HTTP error status, then a body status differing from the injected
            // client's, then an error status in the body.
            var result = loginClient.Login();

            if (result.StatusCode == 0)
            {
                diagnosticResult = new DiagnosticItem
                {
                    Description = "Не удалось валидировать конфиг. Сервис не ответил.",
                    Success = false,
                    DiagnosticKey = key,
                    ExecutionTime = DateTimeOffset.UtcNow
                };
            }
            else if (!result.IsSuccessStatusCode)
            {
                diagnosticResult = new DiagnosticItem
                {
                    Description = "Система SailPlay ответила ошибкой.",
                    Success = false,
                    DiagnosticKey = key,
                    ExecutionTime = DateTimeOffset.UtcNow
                };
            }
            else if (result?.Data?.Status != _loginClient.Login()?.Data?.Status)
            {
                diagnosticResult = new DiagnosticItem
                {
                    Description = "Конфиг был изменен. Необходимо перезапустить фронт чтобы применить изменения.",
                    Success = false,
                    DiagnosticKey = key,
                    ExecutionTime = DateTimeOffset.UtcNow
                };
            }
            else
            {
                // Reached only when both clients agree on the status, so an Error here shows the
                // service's own message for the account.
                if (result.Data?.Status == Clients.SailPlay.Enums.ResponceStatus.Error)
                {
                    diagnosticResult = new DiagnosticItem
                    {
                        Description = result.Data.Message,
                        Success = false,
                        DiagnosticKey = key,
                        ExecutionTime = DateTimeOffset.UtcNow
                    };
                }
            }

            return diagnosticResult;
        }

        #endregion

        /// <summary> Проверка типа оплаты скидки </summary>
        private DiagnosticItem CheckDiscountPaymentType()
        {
            string key = "discount_payment_type";
            // Fails only when the payment service returns null. There is no catch, so a throw
            // propagates to GetDiagnosticItems; a success item leaves Description unset.
            if (_orderPaymentService.GetDiscountPaymentType() is null)
            {
                return new DiagnosticItem
                {
                    Description = "Тип оплаты не создан.",
                    Success = false,
                    DiagnosticKey = key,
                    ExecutionTime = DateTimeOffset.UtcNow
                };
            }
            return new DiagnosticItem
            {
                Success = true,
                DiagnosticKey = key,
                ExecutionTime = DateTimeOffset.UtcNow
            };
        }

        /// <summary> Проверка типа оплаты баллов </summary>
        private DiagnosticItem CheckPointPaymentType()
        {
            string key = "point_payment_type";
            // Same rule as the discount check, applied to the point payment type and its own key.
            if (_orderPaymentService.GetPointPaymentType() is null)
            {
                return new DiagnosticItem
                {
                    Description = "Тип оплаты не создан.",
                    Success = false,
                    DiagnosticKey = key,
                    ExecutionTime = DateTimeOffset.UtcNow
                };
            }
            return new DiagnosticItem
            {
                Success = true,
                DiagnosticKey = key,
                ExecutionTime = DateTimeOffset.UtcNow
            };
        }

        /// <summary> Проверка есть ли пользователь для плагина </summary>
        private DiagnosticItem CheckPluginUser()
        {
            string key = "plugin_user";
            try
            {
                // Success means only that AuthenticateByPin returned without throwing; no returned
                // value is inspected.
                var pin = _constantsService.IikoUserPin;
                _operationService.AuthenticateByPin(pin);
                return new DiagnosticItem
                {
                    Success = true,
                    DiagnosticKey = key,
                    ExecutionTime = DateTimeOffset.UtcNow
                };
            }
            catch (Exception ex)
            {
                // Every exception, whatever its cause, is reported as a missing plugin user, and
                // the exception details are not kept.
                return new DiagnosticItem
                {
                    Description = "Не найден пользователь для плагина.",
                    Success = false,
                    DiagnosticKey = key,
                    ExecutionTime = DateTimeOffset.UtcNow
                };
            }
        }
    }
}
