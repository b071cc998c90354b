// Stand-in for iikoFront itself: one in-memory host behind the plug-in API, with the cashier's actions that the example and tests call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Xml.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    using OrderButton = Action<ValueTuple<IOrder, IOperationService, IViewManager>>;
    using MenuItem = Action<ValueTuple<IViewManager, IReceiptPrinter>>;
    using BillArgs = ValueTuple<IOrder, IUser, IOperationService, IViewManager>;
    using ChequeArgs = ValueTuple<IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager>;
    using ScanArgs = ValueTuple<string, IOrder, IOperationService, IViewManager>;

    public sealed class FrontHost : IOperationService, INotificationService, IViewManager, IReceiptPrinter
    {
        private const int Width = 42;
        private readonly object _sync = new();
        private Terminal _terminal = new(Guid.NewGuid(), 1);
        private readonly List<User> _users = new();
        private readonly List<ProductGroup> _groups = new();
        private readonly List<Product> _products = new();
        private readonly List<PaymentType> _paymentTypes = new();
        private readonly List<DiscountType> _discountTypes = new();
        private readonly List<RemovalType> _removalTypes = new();
        private readonly List<Client> _clients = new();
        private readonly List<Order> _orders = new();
        private readonly Dictionary<string, IPaymentProcessor> _paymentSystems = new();
        private readonly List<Button<OrderButton>> _orderButtons = new();
        private readonly List<Button<MenuItem>> _menuItems = new();
        private readonly List<string> _shown = new();
        private readonly IPointOfSale _pointOfSale = new PointOfSale();
        private IScreen _screen = new MainScreen();
        private int _nextNumber = 1;

        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new();
        private readonly Subject<EntityChangedEventArgs<IDeliveryOrder>> _deliveryOrderChanged = new();
        private readonly Subject<(IOrder order, Guid sessionId, IUser user)> _orderStorned = new();
        private readonly Subject<(IOrder order, Guid[] newOrderIds, IUser user)> _orderSplitted = new();
        private readonly Subject<(IOrder order, IUser user)> _billCancelled = new();
        private readonly Subject<BillArgs> _beforeOrderBill = new();
        private readonly Subject<ChequeArgs> _beforeDoCheque = new();
        private readonly Subject<IScreen> _screenChanged = new();
        private readonly HandlerList<ScanArgs, bool> _barcodeScanned = new();
        private readonly HandlerList<Guid, BillCheque> _billChequePrinting = new();

        // Notifications raised by a change are delivered after it, on the same thread, one after another
        // (a change made by a handler is notified when that handler has returned), as iikoFront queues them.
        [ThreadStatic] private static Queue<Action> _pending;
        [ThreadStatic] private static bool _delivering;

        // ---- What the example and the tests see and answer ----

        // Everything shown to the cashier and printed, one entry each: "[kind] text".
        public IReadOnlyList<string> Shown { get { lock (_sync) return _shown.ToList(); } }
        public Action<string> Output { get; set; }
        public Func<string, string> InputProvider { get; set; }
        public ConcurrentQueue<string> Inputs { get; } = new ConcurrentQueue<string>();
        public IUser Cashier { get; private set; }
        public IScreen CurrentScreen { get { lock (_sync) return _screen; } }
        public IReadOnlyList<string> OrderScreenButtons { get { lock (_sync) return _orderButtons.Select(b => b.Caption).ToList(); } }
        public IReadOnlyList<string> PluginsMenuItems { get { lock (_sync) return _menuItems.Select(b => b.Caption).ToList(); } }
        public IReadOnlyDictionary<string, IPaymentProcessor> PaymentSystems { get { lock (_sync) return new Dictionary<string, IPaymentProcessor>(_paymentSystems); } }

        // ---- Data setup ----

        public ITerminal SetTerminal(Guid id, int number)
        {
            lock (_sync) return _terminal = new Terminal(id, number);
        }

        public IUser AddUser(string name, string pin, bool isAdmin = false)
        {
            var user = Keep(_users, new User(Guid.NewGuid(), name, pin, isAdmin));
            Cashier ??= user;
            return user;
        }

        public IProductGroup AddProductGroup(string name, IProductGroup parent = null)
        {
            lock (_sync)
            {
                var group = new ProductGroup(Guid.NewGuid(), name, parent == null ? null : Find(_groups, parent.Id, "Группа"));
                if (group.Parent != null) group.Parent.Groups = group.Parent.Groups.Add(group);
                _groups.Add(group);
                return group;
            }
        }

        // cashRegister: the cash register the product is sold through (an order of products of several ones is split).
        public IProduct AddProduct(string name, string number, decimal price, IProductGroup group = null, bool isActive = true, int cashRegister = 1)
        {
            lock (_sync)
            {
                var product = new Product(Guid.NewGuid(), name, number, price, isActive, cashRegister, group == null ? null : Find(_groups, group.Id, "Группа"));
                if (product.Group != null) product.Group.Products = product.Group.Products.Add(product);
                _products.Add(product);
                return product;
            }
        }

        // A type with a payment system key is external: it is paid through the processor registered under that key.
        public IPaymentType AddPaymentType(string name, string paymentSystemKey = null) => Keep(_paymentTypes, new PaymentType(Guid.NewGuid(), name, paymentSystemKey));

        public IDiscountType AddDiscountType(string name) => Keep(_discountTypes, new DiscountType(Guid.NewGuid(), name));

        public IRemovalType AddRemovalType(string name, WriteoffType writeoffType = WriteoffType.None) => Keep(_removalTypes, new RemovalType(Guid.NewGuid(), name, writeoffType));

        public IClient AddClient(string name, string phone = null, string cardNumber = null, string email = null)
        {
            var client = new Client(Guid.NewGuid(), name, cardNumber);
            if (!string.IsNullOrEmpty(phone)) client.Phones = client.Phones.Add(new Contact(true, phone));
            if (!string.IsNullOrEmpty(email)) client.Emails = client.Emails.Add(new Contact(true, email));
            return Keep(_clients, client);
        }

        // ---- The cashier's actions ----

        public void LogIn(string pin) => Cashier = GetUser(AuthenticateByPin(pin));

        // Opens a new table order on the order screen.
        public IOrder OpenOrder() => Act(() =>
        {
            var order = Locked(() => NewOrder(false));
            RaiseChanged(order);
            ShowScreen(new OrderEditScreen(order));
            return (IOrder)order;
        });

        public IDeliveryOrder OpenDeliveryOrder(string originName, string clientPhone, params IProduct[] products) =>
            ChangeDeliveryOrder(Locked(() => NewOrder(true)).Id, originName, clientPhone, products);

        // Changes a delivery order: a null origin or phone stays as it is; the products are added.
        public IDeliveryOrder ChangeDeliveryOrder(Guid orderId, string originName = null, string clientPhone = null, params IProduct[] addProducts) =>
            Change(orderId, order =>
            {
                var delivery = Delivery(order);
                if (originName != null) delivery.OriginName = originName;
                if (!string.IsNullOrWhiteSpace(clientPhone))
                {
                    delivery.ClientRef = FindOrCreateClient(clientPhone, null, null);
                    delivery.Customers = ImmutableList.Create(delivery.ClientRef.Id);
                }
                foreach (var product in addProducts ?? new IProduct[0]) delivery.ItemList = delivery.ItemList.Add(new OrderItem(Find(_products, product.Id, "Продукт"), 1) { Owner = delivery });
                return (IDeliveryOrder)delivery;
            });

        public IOrderProductItem AddOrderItem(Guid orderId, IProduct product, decimal amount = 1) => Change(orderId, order =>
        {
            var item = new OrderItem(Find(_products, product.Id, "Продукт"), amount) { Owner = order };
            order.ItemList = order.ItemList.Add(item);
            return (IOrderProductItem)item;
        });

        // Puts an iiko client on the order: found by phone (or card), created when there is none.
        public IClient AddGuestToOrder(Guid orderId, string phone, string cardNumber = null, string name = null) => Change(orderId, order =>
        {
            var client = FindOrCreateClient(phone, cardNumber, name);
            if (!order.Customers.Contains(client.Id)) order.Customers = order.Customers.Add(client.Id);
            if (order is DeliveryOrder delivery) delivery.ClientRef = client;
            return (IClient)client;
        });

        public void ShowOrderEditScreen(Guid orderId) => Act(() => ShowScreen(new OrderEditScreen(GetOrder(orderId))));
        public void ShowPayScreen(Guid orderId) => Act(() => ShowScreen(new OrderPayScreen(GetOrder(orderId))));

        // A barcode scanned on the order screen; true when a plug-in took it.
        public bool ScanBarcode(Guid orderId, string barcode) => Act(() =>
        {
            var order = OnOrderScreen(orderId);
            if (_barcodeScanned.Handlers.Any(handler => Guarded(() => handler((barcode, order, this, this))))) return true;
            return Fail($"Штрихкод {barcode} не распознан.", false);
        });

        // Presses a plug-in's button on the order screen; false when there is no such button.
        public bool PressOrderButton(Guid orderId, string caption) => Act(() =>
        {
            var order = OnOrderScreen(orderId);
            var button = Locked(() => _orderButtons.LastOrDefault(b => b.Caption == caption));
            return button != null && Guarded(() => { button.Handler((order, this, this)); return true; });
        });

        public bool PressPluginsMenuItem(string caption) => Act(() =>
        {
            var item = Locked(() => _menuItems.LastOrDefault(b => b.Caption == caption));
            return item != null && Guarded(() => { item.Handler((this, this)); return true; });
        });

        // Prints the bill: the printed text, or null when it was stopped (a BeforeOrderBill handler threw).
        public string PrintBill(Guid orderId) => Act(() =>
        {
            var order = GetOrder(orderId);
            if (order.Status != OrderStatus.New) return Fail($"Пречек заказа №{order.Number} уже напечатан или заказ закрыт.", (string)null);
            FlushPending();
            try { _beforeOrderBill.OnNext((order, Cashier, this, this)); }
            catch (Exception e) { return Fail(e.Message, (string)null); }
            FlushPending();
            lock (_sync)
            {
                order.Status = OrderStatus.Bill;
                foreach (var item in order.ItemList.Where(i => i.Status == OrderItemStatus.Added)) item.Status = OrderItemStatus.PrintedNotCooking;
            }
            var parts = _billChequePrinting.Handlers.Select(handler => Guarded(() => handler(order.Id))?.BeforeFooter).Where(part => part != null).ToList();
            var text = Print("Пречек", order, parts);
            RaiseChanged(order);
            return text;
        });

        // Cancels the bill: the order is New again, open on the order screen.
        public bool CancelBill(Guid orderId) => Act(() =>
        {
            var order = GetOrder(orderId);
            if (order.Status != OrderStatus.Bill) return Fail($"У заказа №{order.Number} нет пречека.", false);
            lock (_sync) order.Status = OrderStatus.New;
            ShowScreen(new OrderEditScreen(order));
            RaiseChanged(order);
            Post(() => _billCancelled.OnNext((order, Cashier)));
            return true;
        });

        // A payment added by hand (prepay: processed at once); null when refused: an external type's processor is asked first.
        public IPaymentItem AddPayment(Guid orderId, IPaymentType type, decimal sum, bool prepay = false) => Act(() =>
        {
            Order order;
            PaymentType paymentType;
            IPaymentProcessor processor = null;
            lock (_sync)
            {
                order = FindOrder(orderId);
                CheckOpen(order);
                paymentType = Find(_paymentTypes, type.Id, "Тип оплаты");
                if (paymentType.IsExternal) _paymentSystems.TryGetValue(paymentType.PaymentSystemKey, out processor);
            }
            var context = new PaymentDataContext(null);
            if (paymentType.IsExternal && processor == null) return Fail($"Платежная система «{paymentType.Name}» недоступна.", (IPaymentItem)null);
            try { processor?.CollectData(order.Id, paymentType.Id, Cashier, this, this, context); }
            catch (Exception e) { return Fail(e.Message, (IPaymentItem)null); }
            var payment = new PaymentItem(paymentType, sum, context.GetCustomData());
            lock (_sync) order.PaymentList = order.PaymentList.Add(payment);
            if (processor != null) Guarded(() => { processor.OnPaymentAdded(order, payment, Cashier, this, this, this, context); return 0; });
            if (prepay && ProcessPayment(order, payment)) payment.Prepaid = true;
            RaiseChanged(order);
            return payment;
        });

        // Pays the rest with remainderType (when given) and closes the order; false when it was stopped.
        public bool PayAndClose(Guid orderId, IPaymentType remainderType = null) => Act(() =>
        {
            var order = GetOrder(orderId);
            if (order.Status >= OrderStatus.Closed) return Fail($"Заказ №{order.Number} уже закрыт.", false);
            var rest = order.ResultSum - order.PaymentList.Sum(p => p.Sum);
            if (rest > 0 && remainderType == null) return Fail($"Недостаточно оплат: не хватает {rest:0.##}.", false);
            if (rest > 0 && AddPayment(orderId, remainderType, rest) == null) return false;
            FlushPending();
            try { _beforeDoCheque.OnNext((order, order.Payments, this, this)); }
            catch (Exception e) { return Fail(e.Message, false); }
            FlushPending();
            if (order.PaymentList.Where(p => !p.IsProcessed).Any(p => !ProcessPayment(order, p))) return false;
            lock (_sync)
            {
                order.Status = OrderStatus.Closed;
                order.LastChangedTerminalId = _terminal.Id;
            }
            Print("Кассовый чек", order, null);
            RaiseChanged(order);
            ShowScreen(new MainScreen());
            return true;
        });

        public bool Storno(Guid orderId) => Act(() =>
        {
            var order = GetOrder(orderId);
            if (order.Status != OrderStatus.Closed || order.Storned) return Fail($"Заказ №{order.Number} не закрыт или уже сторнирован.", false);
            lock (_sync) order.Storned = true;
            Print("Чек возврата", order, null);
            RaiseChanged(order);
            Post(() => _orderStorned.OnNext((order, Guid.NewGuid(), Cashier)));
            return true;
        });

        // Splits the order by the cash registers of its products: the new orders (the old one is deleted).
        public IReadOnlyList<IOrder> SplitByCashRegisters(Guid orderId) => Act(() =>
        {
            Order parent;
            var created = new List<Order>();
            lock (_sync)
            {
                parent = FindOrder(orderId);
                CheckOpen(parent);
                var groups = parent.ItemList.Where(i => !i.Deleted).GroupBy(i => i.ProductRef.CashRegister).ToList();
                foreach (var group in groups.Count > 1 ? groups : new())
                {
                    var child = NewOrder(parent is DeliveryOrder);
                    child.Customers = parent.Customers;
                    if (parent is DeliveryOrder d && child is DeliveryOrder c) (c.ClientRef, c.OriginName) = (d.ClientRef, d.OriginName);
                    child.ItemList = group.Select(i => new OrderItem(i.ProductRef, i.Amount) { Status = i.Status, Comment = i.Comment, Owner = child }).ToImmutableList();
                    created.Add(child);
                }
                if (created.Count > 0) parent.Status = OrderStatus.Deleted;
            }
            if (created.Count == 0) return Fail($"Заказ №{parent.Number} не нужно разделять по кассам.", new IOrder[0]);
            created.ForEach(RaiseChanged);
            RaiseChanged(parent);
            var ids = created.Select(o => o.Id).ToArray();
            Post(() => _orderSplitted.OnNext((parent, ids, Cashier)));
            return created.ToArray<IOrder>();
        });

        // ---- IOperationService ----

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeStorned = false)
        {
            lock (_sync)
                return _orders.Where(o => (includeDeleted || o.Status != OrderStatus.Deleted) && (includeStorned || !o.Storned)).ToList<IOrder>();
        }

        public IOrder GetOrderById(Guid orderId) => Locked(() => FindOrder(orderId));

        public string TryGetOrderExternalDataByKey(IOrderStub order, string key) =>
            Locked(() => FindOrder(order.Id).ExternalData.TryGetValue(key, out var value) ? value : null);

        public void AddOrderExternalData(string key, string value, bool isPublic, IOrderStub order, ICredentials credentials)
        {
            CheckCredentials(credentials);
            Apply(order, o => o.ExternalData = o.ExternalData.SetItem(key, value));
        }

        public IEditSession CreateEditSession() => new EditSession(this);

        public void SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            CheckCredentials(credentials);
            var session = (EditSession)editSession;
            List<(Guid, Action<Order>)> changes;
            lock (session.Changes)
            {
                changes = session.Changes.ToList();
                session.Changes.Clear();
            }
            Apply(changes);
        }

        public void DeleteOrderItem(IOrderStub order, IOrderProductItemStub item, ICredentials credentials) =>
            Submit(s => s.DeleteOrderItem(item, order), credentials);

        public void DeletePrintedOrderItems(string comment, WriteoffOptions options, IOrderStub order, IEnumerable<IOrderRootItem> items, ICredentials credentials)
        {
            CheckCredentials(credentials);
            if (options?.RemovalType == null) throw new ArgumentNullException(nameof(options), "Не задан тип удаления");
            var ids = items.Select(i => i.Id).ToList();
            Apply(order, o =>
            {
                CheckOpen(o);
                foreach (var item in ids.Select(id => FindItem(o, id))) (item.Deleted, item.Comment) = (true, comment);
            });
        }

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrderStub order, ICredentials credentials) =>
            Submit(s => s.DeletePaymentItem(paymentItem, order), credentials);

        public void AddClientToOrder(IOrderStub order, IClient client, ICredentials credentials)
        {
            CheckCredentials(credentials);
            var id = Locked(() => Find(_clients, client.Id, "Клиент").Id);
            Apply(order, o => { CheckOpen(o); if (!o.Customers.Contains(id)) o.Customers = o.Customers.Add(id); });
        }

        public void RemoveOrderClient(IOrderStub order, IClient client, ICredentials credentials)
        {
            CheckCredentials(credentials);
            if (client == null) throw new ArgumentNullException(nameof(client));
            Apply(order, o => { CheckOpen(o); o.Customers = o.Customers.Remove(client.Id); });
        }

        public bool TryEditCurrentOrder(OrderButton editor)
        {
            if (!(CurrentScreen is IOrderEditScreen screen)) return false;
            editor((screen.Order, this, this));
            return true;
        }

        public NeedToSplitOrderBeforePaymentResult NeedToSplitOrderBeforePayment(IOrder order) => Locked(() =>
            new NeedToSplitOrderBeforePaymentResult(FindOrder(order.Id).ItemList.Where(i => !i.Deleted).Select(i => i.ProductRef.CashRegister).Distinct().Count() > 1
                ? CheckSplitRequiredResult.Required
                : CheckSplitRequiredResult.NotRequired));

        public IClient GetClientById(Guid clientId) => Locked(() => Find(_clients, clientId, "Клиент"));

        public IReadOnlyList<IClient> SearchClients(string searchValue, ICredentials credentials, SearchType searchType, ClientFields fields)
        {
            CheckCredentials(credentials);
            if (string.IsNullOrWhiteSpace(searchValue)) return new IClient[0];
            lock (_sync)
                return _clients.Where(c =>
                        fields.HasFlag(ClientFields.Phone) && c.Phones.Any(p => SamePhone(p.Value, searchValue))
                        || fields.HasFlag(ClientFields.CardNumber) && string.Equals(c.CardNumber, searchValue.Trim(), StringComparison.OrdinalIgnoreCase))
                    .ToList<IClient>();
        }

        public IClient CreateClient(Guid id, string name, IEnumerable<PhoneDto> phones, string cardNumber, DateTime dateCreated, ICredentials credentials)
        {
            CheckCredentials(credentials);
            var client = new Client(id, name, cardNumber);
            client.Phones = (phones ?? Enumerable.Empty<PhoneDto>()).Select(p => new Contact(p.IsMain, p.PhoneValue)).ToImmutableList();
            lock (_sync)
            {
                if (_clients.Any(c => c.Id == id)) throw new InvalidOperationException($"Клиент {id} уже есть");
                _clients.Add(client);
            }
            return client;
        }

        public void ChangeClientName(string name, IClient client, ICredentials credentials)
        {
            CheckCredentials(credentials);
            lock (_sync) Find(_clients, client.Id, "Клиент").Name = name;
        }

        public void ChangeClientEmails(IEnumerable<EmailDto> emails, IClient client, ICredentials credentials)
        {
            CheckCredentials(credentials);
            lock (_sync) Find(_clients, client.Id, "Клиент").Emails = emails.Select(e => new Contact(e.IsMain, e.EmailValue)).ToImmutableList();
        }

        public ITerminal GetHostTerminal() => Locked(() => _terminal);
        public IReadOnlyList<IPaymentType> GetPaymentTypes() => Locked(() => _paymentTypes.ToList<IPaymentType>());
        public IReadOnlyList<IDiscountType> GetDiscountTypes() => Locked(() => _discountTypes.ToList<IDiscountType>());
        public IReadOnlyList<IProduct> GetProductsByHostRestraunt() => Locked(() => _products.ToList<IProduct>());
        public IReadOnlyList<IProductGroup> GetProductGroupsByHostRestaurant() => Locked(() => _groups.ToList<IProductGroup>());
        public IReadOnlyList<IRemovalType> GetActiveRemovalTypes() => Locked(() => _removalTypes.ToList<IRemovalType>());

        public ICredentials AuthenticateByPin(string pin)
        {
            var user = Locked(() => _users.FirstOrDefault(u => u.Pin == pin));
            return user == null ? throw new AuthenticationException("Пользователь с таким пин-кодом не найден.") : new Credentials(user);
        }

        public IUser GetUser(ICredentials credentials) =>
            (credentials as Credentials)?.User ?? throw new AuthenticationException("Неизвестные учетные данные.");

        public IDisposable RegisterPaymentSystem(IPaymentProcessor processor)
        {
            lock (_sync) _paymentSystems[processor.PaymentSystemKey] = processor;
            return Disposable.Create(() =>
            {
                lock (_sync)
                    if (_paymentSystems.TryGetValue(processor.PaymentSystemKey, out var p) && p == processor) _paymentSystems.Remove(processor.PaymentSystemKey);
            });
        }

        public IDisposable AddButtonToOrderEditScreen(string caption, OrderButton callback) => AddButton(_orderButtons, caption, callback);

        public IDisposable AddButtonToPluginsMenu(string caption, MenuItem callback) => AddButton(_menuItems, caption, callback);

        public void AddNotificationMessage(string message) => Record("Уведомление", message);
        public void AddErrorMessage(string message) => Record("Ошибка", message);
        public void AddWarningMessage(string message) => Record("Предупреждение", message);

        // ---- INotificationService ----

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;
        public IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged => _deliveryOrderChanged;
        public IObservable<(IOrder order, Guid sessionId, IUser user)> OrderStorned => _orderStorned;
        public IObservable<(IOrder order, Guid[] newOrderIds, IUser user)> OrderSplittedByCashRegisters => _orderSplitted;
        public IObservable<(IOrder order, IUser user)> OrderBillCancelled => _billCancelled;
        public IObservable<BillArgs> BeforeOrderBill => _beforeOrderBill;
        public IObservable<ChequeArgs> BeforeDoCheque => _beforeDoCheque;
        public IObservable<IScreen> ScreenChanged => _screenChanged;
        public IHandlerList<ScanArgs, bool> OrderEditBarcodeScanned => _barcodeScanned;
        public IHandlerList<Guid, BillCheque> BillChequePrinting => _billChequePrinting;

        // ---- IViewManager ----

        public void ChangeProgressBarMessage(string message) => Record("Прогресс", message);
        /// <summary>
        /// A popup here is one recorded line made of the title and the message, and the call
        /// returns at once; in iikoFront the cashier sees a window on the screen.
        /// </summary>
        public void ShowOkPopup(string title, string message) => Record("Окно", $"{title}: {message}");

        public string ShowInputDialog(string title)
        {
            // In iikoFront the cashier types the answer into a dialog. Here the first queued
            // Inputs entry is used, otherwise InputProvider is asked with the title, and with
            // neither of them the result is null and is recorded as a cancel. Only whether
            // something was entered is recorded, not the text itself.
            var answer = Inputs.TryDequeue(out var queued) ? queued : InputProvider?.Invoke(title);
            Record("Ввод", $"{title}: {(answer == null ? "отмена" : "введено")}");
            return answer;
        }

        // ---- Inside ----

        private T Locked<T>(Func<T> read)
        {
            lock (_sync) return read();
        }

        private T Keep<T>(List<T> list, T item)
        {
            lock (_sync) list.Add(item);
            return item;
        }

        private Order GetOrder(Guid orderId) => Locked(() => FindOrder(orderId));

        /// <summary>
        /// Where iikoFront puts messages, popups, progress text and dialogs on the cashier's
        /// screen, this stub only keeps the "[kind] text" line in the Shown list and hands it to
        /// Output, so nothing is displayed and no call waits for the cashier.
        /// </summary>
        private void Record(string kind, string text)
        {
            var line = $"[{kind}] {text}";
            lock (_sync) _shown.Add(line);
            Output?.Invoke(line);
        }

        private T Fail<T>(string message, T result)
        {
            AddErrorMessage(message);
            return result;
        }

        // A plug-in's handler: what it throws is shown, not passed on.
        private T Guarded<T>(Func<T> handler)
        {
            FlushPending();
            try { return handler(); }
            catch (Exception e) { Record("Ошибка плагина", e.Message); return default; }
        }

        private T Act<T>(Func<T> action)
        {
            if (_delivering) return action();
            _delivering = true;
            try { return action(); }
            finally
            {
                try { FlushPending(); }
                finally { _delivering = false; }
            }
        }

        private void Act(Action action) => Act(() => { action(); return 0; });

        private void Post(Action raise)
        {
            (_pending ??= new Queue<Action>()).Enqueue(() =>
            {
                try { raise(); }
                catch (Exception e) { Record("Ошибка плагина", e.Message); }
            });
            if (!_delivering) Act(() => { });
        }

        private static void FlushPending()
        {
            while (_pending != null && _pending.Count > 0) _pending.Dequeue()();
        }

        private void RaiseChanged(Order order)
        {
            Post(() => _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order)));
            if (order is DeliveryOrder delivery) Post(() => _deliveryOrderChanged.OnNext(new EntityChangedEventArgs<IDeliveryOrder>(delivery)));
        }

        private void ShowScreen(IScreen screen)
        {
            lock (_sync) _screen = screen;
            Post(() => _screenChanged.OnNext(screen));
        }

        private IOrder OnOrderScreen(Guid orderId)
        {
            var order = GetOrder(orderId);
            if (!(CurrentScreen is IOrderEditScreen screen) || screen.Order != order) ShowScreen(new OrderEditScreen(order));
            return order;
        }

        // A cashier's change of an open order, notified when done.
        private T Change<T>(Guid orderId, Func<Order, T> change) => Act(() =>
        {
            Order order;
            T result;
            lock (_sync)
            {
                order = FindOrder(orderId);
                CheckOpen(order);
                result = change(order);
            }
            RaiseChanged(order);
            return result;
        });

        private void Apply(IEnumerable<(Guid orderId, Action<Order> apply)> changes)
        {
            var touched = new List<Order>();
            ExceptionDispatchInfo error = null;
            lock (_sync)
            {
                foreach (var (orderId, apply) in changes)
                {
                    try
                    {
                        var order = FindOrder(orderId);
                        apply(order);
                        order.LastChangedTerminalId = _terminal.Id;
                        if (!touched.Contains(order)) touched.Add(order);
                    }
                    catch (Exception e)
                    {
                        error = ExceptionDispatchInfo.Capture(e);
                        break;
                    }
                }
            }
            touched.ForEach(RaiseChanged);
            error?.Throw();
        }

        private void Apply(IOrderStub order, Action<Order> apply) => Apply(new[] { (order.Id, apply) });

        private void Submit(Action<EditSession> collect, ICredentials credentials)
        {
            var session = new EditSession(this);
            collect(session);
            SubmitChanges(session, credentials);
        }

        private bool ProcessPayment(Order order, PaymentItem payment)
        {
            IPaymentProcessor processor = null;
            if (payment.Type.IsExternal) lock (_sync) _paymentSystems.TryGetValue(payment.Type.PaymentSystemKey, out processor);
            try { processor?.Pay(payment.Sum, order, payment, Guid.NewGuid(), _pointOfSale, Cashier, this, this, this, new PaymentDataContext(payment.CustomData)); }
            catch (Exception e) { return Fail(e.Message, false); }
            lock (_sync) payment.IsProcessed = true;
            return true;
        }

        private IDisposable AddButton<T>(List<Button<T>> buttons, string caption, T handler)
        {
            var button = new Button<T>(caption, handler);
            lock (_sync) buttons.Add(button);
            return Disposable.Create(() => { lock (_sync) buttons.Remove(button); });
        }

        private void CheckCredentials(ICredentials credentials) => GetUser(credentials);

        private Order NewOrder(bool delivery)
        {
            var order = delivery ? new DeliveryOrder(_nextNumber++) : new Order(_nextNumber++);
            order.LastChangedTerminalId = _terminal.Id;
            _orders.Add(order);
            return order;
        }

        private Client FindOrCreateClient(string phone, string cardNumber, string name)
        {
            var client = !string.IsNullOrWhiteSpace(phone)
                ? _clients.FirstOrDefault(c => c.Phones.Any(p => SamePhone(p.Value, phone)))
                : _clients.FirstOrDefault(c => !string.IsNullOrEmpty(cardNumber) && c.CardNumber == cardNumber);
            if (client != null) return client;
            client = new Client(Guid.NewGuid(), name ?? "Гость", cardNumber);
            if (!string.IsNullOrWhiteSpace(phone)) client.Phones = client.Phones.Add(new Contact(true, phone));
            _clients.Add(client);
            return client;
        }

        private static string Digits(string value) => new string((value ?? string.Empty).Where(char.IsDigit).ToArray());

        private static bool SamePhone(string a, string b)
        {
            string x = Digits(a), y = Digits(b);
            return x.Length >= 10 && y.Length >= 10 && x.Substring(x.Length - 10) == y.Substring(y.Length - 10);
        }

        private Order FindOrder(Guid id) => _orders.FirstOrDefault(o => o.Id == id) ?? throw new EntityNotFoundException(id, "Заказ {0} не найден", id);

        private static T Find<T>(IEnumerable<T> list, Guid id, string what) where T : class, IEntity =>
            list.FirstOrDefault(e => e.Id == id) ?? throw new EntityNotFoundException(id, "{0} {1} не найден", what, id);

        private static OrderItem FindItem(Order order, Guid id) =>
            order.ItemList.FirstOrDefault(i => i.Id == id) ?? throw new EntityNotFoundException(id, "Позиция {0} не найдена в заказе", id);

        private static PaymentItem FindUnprocessedPayment(Order order, IPaymentItem payment)
        {
            CheckOpen(order);
            var found = order.PaymentList.FirstOrDefault(p => p.Id == payment.Id) ?? throw new EntityNotFoundException(payment.Id, "Оплата {0} не найдена в заказе", payment.Id);
            return found.IsProcessed ? throw new InvalidOperationException("Оплата уже проведена, изменить ее нельзя.") : found;
        }

        private static void CheckOpen(Order order)
        {
            if (order.Status >= OrderStatus.Closed) throw new InvalidOperationException($"Заказ №{order.Number} закрыт, изменить его нельзя.");
        }

        private static DeliveryOrder Delivery(Order order) =>
            order as DeliveryOrder ?? throw new InvalidOperationException($"Заказ №{order.Number} не является доставкой.");

        // The discount sum shared out over the items in proportion to their sums.
        private static IReadOnlyDictionary<Guid, decimal> Spread(Order order, decimal sum)
        {
            var items = order.ItemList.Where(i => !i.Deleted && i.Sum > 0).ToList();
            var total = items.Sum(i => i.Sum);
            var result = new Dictionary<Guid, decimal>();
            var rest = sum;
            for (var i = 0; i < items.Count; i++)
            {
                var share = i == items.Count - 1 ? rest : Math.Round(sum * items[i].Sum / total, 2);
                result[items[i].Id] = share;
                rest -= share;
            }
            return result;
        }

        /// <summary>
        /// iikoFront sends bills and cheques to the receipt printer. Here the text is laid out in
        /// lines Width characters wide, recorded as a "Печать" entry and returned, and no printer
        /// is involved.
        /// </summary>
        private string Print(string title, Order order, IEnumerable<XElement> parts)
        {
            var text = new StringBuilder();
            text.AppendLine($"{title}, заказ №{order.Number}");
            foreach (var item in order.ItemList.Where(i => !i.Deleted))
            {
                text.AppendLine(Pair($"{item.Product.Name} x{item.Amount:0.###}", $"{item.Sum:0.00}"));
                if (!string.IsNullOrEmpty(item.Comment)) text.AppendLine("  " + item.Comment);
            }
            text.AppendLine(Pair("Сумма:", $"{order.FullSum:0.00}"));
            foreach (var discount in order.DiscountList) text.AppendLine(Pair($"{discount.DiscountType.Name}:", $"-{discount.Sum:0.00}"));
            text.AppendLine(Pair("Итого:", $"{order.ResultSum:0.00}"));
            foreach (var payment in order.PaymentList) text.AppendLine(Pair($"{payment.Type.Name}:", $"{payment.Sum:0.00}"));
            foreach (var part in parts ?? Enumerable.Empty<XElement>()) Render(part, text);
            var result = text.ToString().TrimEnd();
            Record("Печать", result);
            return result;
        }

        // The cheque markup that plug-ins give: pair, line, center, qrcode, np; other tags by their content.
        private static void Render(XElement element, StringBuilder text)
        {
            var value = element.Value;
            switch (element.Name.LocalName)
            {
                case "pair": text.AppendLine(Pair((string)element.Attribute("left"), (string)element.Attribute("right"))); break;
                case "line": text.AppendLine(new string('-', Width)); break;
                case "np": break;
                case "qrcode": text.AppendLine($"[QR: {value}]"); break;
                case "center": text.AppendLine(value.PadLeft((Width + value.Length) / 2)); break;
                default:
                    foreach (var node in element.Nodes())
                    {
                        if (node is XElement child) Render(child, text);
                        else if (node is XText t && !string.IsNullOrWhiteSpace(t.Value)) text.AppendLine(t.Value.Trim());
                    }
                    break;
            }
        }

        private static string Pair(string left, string right) =>
            left + new string(' ', Math.Max(1, Width - (left?.Length ?? 0) - (right?.Length ?? 0))) + right;

        // ---- Entities ----

        private interface IEntity { Guid Id { get; } }
        private sealed class Terminal(Guid id, int number) : ITerminal { public Guid Id => id; public int Number => number; }
        private sealed class Credentials(User user) : ICredentials { public User User => user; }
        private sealed class Contact(bool isMain, string value) : IPhone, IEmail { public bool IsMain => isMain; public string Value => value; }
        private sealed class DiscountType(Guid id, string name) : IDiscountType, IEntity { public Guid Id => id; public string Name => name; }
        private sealed class PointOfSale : IPointOfSale { }
        private sealed class MainScreen : IScreen { }
        private sealed class OrderEditScreen(IOrder order) : IOrderEditScreen { public IOrder Order => order; }
        private sealed class OrderPayScreen(IOrder order) : IOrderPayScreen { public IOrder Order => order; }
        private sealed class PaymentDataContext(string customData) : IPaymentDataContext { public string GetCustomData() => customData; }
        private sealed class Button<T>(string caption, T handler) { public string Caption => caption; public T Handler => handler; }

        private sealed class User(Guid id, string name, string pin, bool isAdmin) : IUser, IEntity
        {
            public Guid Id => id; public string Name => name; public string Pin => pin; public bool IsAdmin => isAdmin;
        }

        private sealed class RemovalType(Guid id, string name, WriteoffType writeoffType) : IRemovalType
        {
            public Guid Id => id; public string Name => name; public WriteoffType WriteoffType => writeoffType;
        }

        private sealed class PaymentType(Guid id, string name, string key) : IPaymentType, IEntity
        {
            public Guid Id => id; public string Name => name; public string PaymentSystemKey => key; public bool IsExternal => key != null;
        }

        private sealed class ProductGroup(Guid id, string name, ProductGroup parent) : IProductGroup, IEntity
        {
            public ImmutableList<Product> Products = ImmutableList<Product>.Empty;
            public ImmutableList<ProductGroup> Groups = ImmutableList<ProductGroup>.Empty;
            public Guid Id => id; public string Name => name; public ProductGroup Parent => parent;
            public IProductGroup TryGetParent() => parent;
            public IReadOnlyList<IProduct> TryGetChildProducts() => Products;
            public IReadOnlyList<IProductGroup> TryGetChildGroups() => Groups;
        }

        private sealed class Product(Guid id, string name, string number, decimal price, bool isActive, int cashRegister, ProductGroup group) : IProduct, IEntity
        {
            public Guid Id => id; public string Name => name; public string Number => number; public decimal Price => price;
            public bool IsActive => isActive; public int CashRegister => cashRegister; public ProductGroup Group => group;
            public IProductGroup TryGetParent() => group;
        }

        private sealed class Client(Guid id, string name, string cardNumber) : IClient, IEntity
        {
            public ImmutableList<Contact> Phones = ImmutableList<Contact>.Empty, Emails = ImmutableList<Contact>.Empty;
            public Guid Id => id; public string Name { get; set; } = name; public string CardNumber => cardNumber;
            IReadOnlyList<IPhone> IClient.Phones => Phones;
            IReadOnlyList<IEmail> IClient.Emails => Emails;
        }

        private class Order(int number) : IOrder
        {
            public bool Storned;
            public ImmutableList<OrderItem> ItemList = ImmutableList<OrderItem>.Empty;
            public ImmutableList<PaymentItem> PaymentList = ImmutableList<PaymentItem>.Empty;
            public ImmutableList<DiscountItem> DiscountList = ImmutableList<DiscountItem>.Empty;
            public ImmutableList<Guid> Customers = ImmutableList<Guid>.Empty;
            public ImmutableDictionary<string, string> ExternalData = ImmutableDictionary<string, string>.Empty;
            public Guid Id { get; } = Guid.NewGuid();
            public int Number => number;
            public OrderStatus Status { get; set; }
            public DateTime OpenTime { get; } = DateTime.Now;
            public Guid LastChangedTerminalId { get; set; }
            public IReadOnlyList<IOrderRootItem> Items => ItemList;
            public IReadOnlyList<IPaymentItem> Payments => PaymentList;
            public IReadOnlyList<IDiscountItem> Discounts => DiscountList;
            public IReadOnlyList<Guid> CustomerIds => Customers;
            public decimal FullSum => ItemList.Where(i => !i.Deleted).Sum(i => i.Sum);
            public decimal ResultSum => FullSum - DiscountList.Sum(d => d.Sum);
            public bool WasPrepaid => PaymentList.Any(p => p.Prepaid);
            public decimal ProcessedPaymentsSum => PaymentList.Where(p => p.IsProcessed).Sum(p => p.Sum);
        }

        private sealed class DeliveryOrder(int number) : Order(number), IDeliveryOrder
        {
            public Client ClientRef;
            public IClient Client => ClientRef;
            public string OriginName { get; set; }
            public string ProblemComment { get; set; }
            public bool IsProblem { get; set; }
        }

        private sealed class OrderItem(Product product, decimal amount) : IOrderProductItem
        {
            public Guid Id { get; } = Guid.NewGuid();
            public Product ProductRef => product; public IProduct Product => product;
            public decimal Amount => amount; public decimal Price { get; } = product.Price; public decimal Sum => Price * amount;
            // the item's sum less its share of the order's discounts
            public decimal ResultSum => Sum - (Owner?.DiscountList.Sum(d => d.DiscountSums.TryGetValue(Id, out var share) ? share : 0) ?? 0);
            public Order Owner { get; set; }
            public OrderItemStatus Status { get; set; }
            public string Comment { get; set; }
            public bool Deleted { get; set; }
        }

        private sealed class PaymentItem(PaymentType type, decimal sum, string customData) : IPaymentItem
        {
            public Guid Id { get; } = Guid.NewGuid();
            public IPaymentType Type => type; public bool IsExternal => type.IsExternal; public string CustomData => customData;
            public decimal Sum { get; set; } = sum;
            public bool IsProcessed { get; set; }
            public bool Prepaid { get; set; }
        }

        private sealed class DiscountItem(IDiscountType type, decimal sum, IReadOnlyDictionary<Guid, decimal> sums) : IDiscountItem
        {
            public IDiscountType DiscountType => type; public decimal Sum => sum; public IReadOnlyDictionary<Guid, decimal> DiscountSums => sums;
        }

        private sealed class HandlerList<TArgs, TResult> : IHandlerList<TArgs, TResult>
        {
            private ImmutableList<Func<TArgs, TResult>> _handlers = ImmutableList<Func<TArgs, TResult>>.Empty;
            public IReadOnlyList<Func<TArgs, TResult>> Handlers => _handlers;

            public IDisposable Subscribe(Func<TArgs, TResult> handler)
            {
                ImmutableInterlocked.Update(ref _handlers, list => list.Add(handler));
                return Disposable.Create(() => ImmutableInterlocked.Update(ref _handlers, list => list.Remove(handler)));
            }
        }

        private sealed class EditSession : IEditSession
        {
            private readonly FrontHost _host;
            public readonly List<(Guid orderId, Action<Order> apply)> Changes = new List<(Guid orderId, Action<Order> apply)>();
            public EditSession(FrontHost host) => _host = host;

            private void Add(IOrderStub order, Action<Order> apply)
            {
                if (order == null) throw new ArgumentNullException(nameof(order));
                lock (Changes) Changes.Add((order.Id, apply));
            }

            public IOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrderStub order)
            {
                var item = new OrderItem(_host.Locked(() => Find(_host._products, product.Id, "Продукт")), amount);
                Add(order, o => { CheckOpen(o); item.Owner = o; o.ItemList = o.ItemList.Add(item); });
                return item;
            }

            public void ChangeOrderItemComment(string comment, IOrderProductItemStub item, IOrderStub order) =>
                Add(order, o => FindItem(o, item.Id).Comment = comment);

            public void DeleteOrderItem(IOrderProductItemStub item, IOrderStub order) => Add(order, o =>
            {
                CheckOpen(o);
                var found = FindItem(o, item.Id);
                if (found.Status != OrderItemStatus.Added)
                    throw new InvalidOperationException("Можно удалить только позиции, не входящие в расчет (не напечатанные на кухне).");
                o.ItemList = o.ItemList.Remove(found);
            });

            public void AddFlexibleSumDiscount(decimal discountSum, IDiscountType discountType, IOrderStub order, IReadOnlyDictionary<Guid, decimal> sumByOrderItemId = null) =>
                Add(order, o =>
                {
                    CheckOpen(o);
                    var type = Find(_host._discountTypes, discountType.Id, "Тип скидки");
                    var sums = sumByOrderItemId is { Count: > 0 } given ? given.ToDictionary(p => p.Key, p => p.Value) : Spread(o, discountSum);
                    o.DiscountList = o.DiscountList.RemoveAll(d => d.DiscountType.Id == type.Id).Add(new DiscountItem(type, discountSum, sums));
                });

            public void DeleteDiscount(IDiscountItem discountItem, IOrderStub order) => Add(order, o =>
            {
                CheckOpen(o);
                var found = o.DiscountList.FirstOrDefault(d => ReferenceEquals(d, discountItem))
                            ?? o.DiscountList.FirstOrDefault(d => d.DiscountType.Id == discountItem.DiscountType.Id)
                            ?? throw new EntityNotFoundException(discountItem.DiscountType.Id, "Скидка {0} не найдена в заказе", discountItem.DiscountType.Name);
                o.DiscountList = o.DiscountList.Remove(found);
            });

            public void AddOrderExternalData(string key, string value, bool isPublic, IOrderStub order) =>
                Add(order, o => o.ExternalData = o.ExternalData.SetItem(key, value));

            public void AddPaymentItem(decimal sum, ExternalPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrderStub order) =>
                Add(order, o =>
                {
                    CheckOpen(o);
                    o.PaymentList = o.PaymentList.Add(new PaymentItem(Find(_host._paymentTypes, paymentType.Id, "Тип оплаты"), sum, additionalData?.CustomData));
                });

            public void ChangePaymentItemSum(decimal sum, IPaymentItem paymentItem, IOrderStub order) =>
                Add(order, o => FindUnprocessedPayment(o, paymentItem).Sum = sum);

            public void DeletePaymentItem(IPaymentItem paymentItem, IOrderStub order) =>
                Add(order, o => o.PaymentList = o.PaymentList.Remove(FindUnprocessedPayment(o, paymentItem)));

            public void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrderStub order) => DeletePaymentItem(paymentItem, order);

            public void ChangeDeliveryProblemStatus(bool isProblem, IOrderStub order) => Add(order, o => Delivery(o).IsProblem = isProblem);

            public void ChangeDeliveryProblemComment(string comment, IOrderStub order) => Add(order, o => Delivery(o).ProblemComment = comment);
        }
    }
}
