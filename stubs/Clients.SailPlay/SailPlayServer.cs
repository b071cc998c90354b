// Stand-in for the SailPlay loyalty service and its clients: one in-memory SailPlay that every client talks to.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Clients.SailPlay.Base;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.ResponceContent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace Clients.SailPlay
{
    public class Guest
    {
        public string Phone { get; set; }
        public string Card { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public decimal Points { get; set; }
        public List<string> Tags { get; set; } = new List<string>();
    }

    public class Purchase
    {
        public string OrderNum { get; set; }
        public Cart Cart { get; set; }
        public decimal PointsSpent { get; set; }
        public decimal PointsEarned { get; set; }
        [JsonIgnore] public Guest Guest { get; set; }
    }

    public sealed class SailPlayServer
    {
        /// <summary>
        /// All clients reach this one shared instance on every call, so assigning a new
        /// SailPlayServer here resets guests, purchases, promocodes and departments for all of them
        /// at once. Nothing outlives the process, unlike a live SailPlay account, whose data stays
        /// on the service.
        /// </summary>
        public static SailPlayServer Current { get; set; } = new SailPlayServer();

        private readonly object _lock = new object();
        private readonly List<Department> _departments = new List<Department>();
        private readonly List<Guest> _guests = new List<Guest>();
        private readonly Dictionary<string, Promocode> _promocodes = new Dictionary<string, Promocode>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Purchase> _purchases = new Dictionary<string, Purchase>();
        private readonly Dictionary<string, BasketItem> _categories = new Dictionary<string, BasketItem>();
        private readonly Dictionary<string, BasketItem> _products = new Dictionary<string, BasketItem>();

        // Setup (example and tests)

        public Department AddDepartment(string id, string key, string pin, IDictionary<string, string> attributes = null, string name = null)
        {
            var department = new Department
            {
                Id = id, Name = name ?? id, Key = key, Pin = pin, Token = Guid.NewGuid().ToString("N"),
                Attributes = (attributes ?? new Dictionary<string, string>())
                    .Select(a => new DepartmentAttribute { AttributeName = a.Key, AttributeValue = a.Value }).ToList()
            };
            lock (_lock) _departments.Add(department);
            return department;
        }

        public Guest AddGuest(Guest guest)
        {
            guest.Phone = string.IsNullOrWhiteSpace(guest.Phone) ? null : NormalizePhone(guest.Phone);
            lock (_lock) _guests.Add(guest);
            return guest;
        }

        public Promocode AddPromocode(Promocode promocode)
        {
            lock (_lock) _promocodes[promocode.Number] = promocode;
            return promocode;
        }

        // Reading (example and tests)

        public Guest FindGuest(string phoneOrCard)
        {
            lock (_lock) return Find(UserIdParam.Card, phoneOrCard) ?? Find(UserIdParam.Phone, phoneOrCard);
        }

        public IReadOnlyList<Guest> Guests { get { lock (_lock) return _guests.ToList(); } }

        public Purchase GetPurchase(string orderNum)
        {
            lock (_lock) return orderNum != null && _purchases.TryGetValue(orderNum, out var purchase) ? purchase : null;
        }

        public IReadOnlyList<Purchase> Purchases { get { lock (_lock) return _purchases.Values.ToList(); } }

        public IReadOnlyList<BasketItem> Categories { get { lock (_lock) return _categories.Values.ToList(); } }

        public IReadOnlyList<BasketItem> Products { get { lock (_lock) return _products.Values.ToList(); } }

        public static string NormalizePhone(string phone)
        {
            var digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
            return digits.Length == 11 && digits[0] == '8' ? "7" + digits.Substring(1) : digits;
        }

        // Requests from the clients

        internal RestResponse<T> Handle<T>(SailPlayConfig config, Func<Department, T> work) where T : BaseResponceContent, new()
        {
            string json;
            lock (_lock)
            {
                // Id, key and pin are compared on every request, and the token handed out by Login
                // is never checked. The live SailPlay API issues that token at login and expects
                // it on later calls.
                var department = _departments.FirstOrDefault(d => config != null && d.Id == config.StoreDepartmentId
                    && d.Key == config.StoreDepartmentKey && d.Pin == config.PinCode);
                json = JsonConvert.SerializeObject(department == null
                    ? Error<T>(ResponceStatusCode.AUTH_ERROR, "Wrong store_department_id, store_department_key or pin_code")
                    : work(department));
            }
            // Every reply comes back as HTTP 200 with ResponseStatus.Completed and Data filled in,
            // and refusals show only in the body's status fields. A real RestSharp request can
            // also end with ResponseStatus.Error or TimedOut and no Data, which never happens
            // here.
            return new RestResponse<T>
            {
                Data = JsonConvert.DeserializeObject<T>(json),
                Content = json,
                ContentType = "application/json",
                StatusCode = HttpStatusCode.OK,
                IsSuccessStatusCode = true,
                ResponseStatus = ResponseStatus.Completed
            };
        }

        internal DepartmentsResponceContent GetDepartments() => new DepartmentsResponceContent { Departments = _departments };

        internal BasketResponceContent SaveBasketItem(bool category, bool edit, string name, string sku, string parentSku)
        {
            var items = category ? _categories : _products;
            var what = category ? "Category" : "Product";
            if (string.IsNullOrWhiteSpace(sku))
                return Error<BasketResponceContent>(ResponceStatusCode.BAD_REQUEST, "sku is required");
            if (!edit && items.ContainsKey(sku))
                return Error<BasketResponceContent>(ResponceStatusCode.ITEM_ALREADY_EXISTS, $"{what} with sku {sku} already exist");
            if (edit && !items.ContainsKey(sku))
                return Error<BasketResponceContent>(ResponceStatusCode.ITEM_NOT_FOUND, $"{what} with sku {sku} not found");
            if (!string.IsNullOrWhiteSpace(parentSku) && !_categories.ContainsKey(parentSku))
                return Error<BasketResponceContent>(ResponceStatusCode.ITEM_NOT_FOUND, $"Category with sku {parentSku} not found");
            items[sku] = new BasketItem { Sku = sku, Name = name, ParentSku = string.IsNullOrWhiteSpace(parentSku) ? null : parentSku };
            return new BasketResponceContent();
        }

        internal CalcData Calc(Dictionary<CalcParam, object> calcParams)
        {
            object Get(CalcParam key) => calcParams != null && calcParams.TryGetValue(key, out var value) ? value : null;
            var user = Get(CalcParam.CardNumber) is { } card && !string.IsNullOrWhiteSpace(card.ToString())
                ? new KeyValuePair<UserIdParam, object>(UserIdParam.Card, card)
                : new KeyValuePair<UserIdParam, object>(UserIdParam.Phone, Get(CalcParam.PhoneParam));
            if (!TryGetGuest(user, out var guest))
                return Error<CalcData>(ResponceStatusCode.USER_NOT_FOUND, "User not found");
            return new CalcData { Cart = Calculate(Get(CalcParam.ProductsParam), ToStrings(Get(CalcParam.CouponsParam)), Get(CalcParam.Total), guest) };
        }

        internal PurchaseResponceContent CreatePurchase(Dictionary<CreatePurchaseParam, object> purchaseParams, KeyValuePair<UserIdParam, object> user)
        {
            object Get(CreatePurchaseParam key) => purchaseParams != null && purchaseParams.TryGetValue(key, out var value) ? value : null;
            var orderNum = Get(CreatePurchaseParam.OrderNumSailPlay)?.ToString();
            if (string.IsNullOrWhiteSpace(orderNum))
                return Error<PurchaseResponceContent>(ResponceStatusCode.BAD_REQUEST, "order_num is required");
            if (_purchases.ContainsKey(orderNum))
                return Error<PurchaseResponceContent>(ResponceStatusCode.PURCHASE_ALREADY_EXISTS, $"Purchase with order_num {orderNum} already exist");
            if (!TryGetGuest(user, out var guest))
                return Error<PurchaseResponceContent>(ResponceStatusCode.USER_NOT_FOUND, "User not found");
            var cart = Calculate(Get(CreatePurchaseParam.ProductsParam), ToStrings(Get(CreatePurchaseParam.CouponsParam)), Get(CreatePurchaseParam.TotalParam), guest);
            var purchase = new Purchase
            {
                OrderNum = orderNum, Guest = guest, Cart = cart,
                PointsSpent = cart.Positions.Sum(p => p.DiscountPoints), PointsEarned = cart.TotalPoints
            };
            if (guest != null)
                guest.Points += purchase.PointsEarned - purchase.PointsSpent;
            _purchases[orderNum] = purchase;
            return new PurchaseResponceContent { Purchase = purchase };
        }

        internal DeletedPurchaseResponceContent DeletePurchase(string orderNum)
        {
            if (orderNum == null || !_purchases.TryGetValue(orderNum, out var purchase))
                return Error<DeletedPurchaseResponceContent>(ResponceStatusCode.PURCHASE_NOT_FOUND, $"Purchase with order_num {orderNum} not found");
            _purchases.Remove(orderNum);
            if (purchase.Guest != null)
                purchase.Guest.Points += purchase.PointsSpent - purchase.PointsEarned;
            return new DeletedPurchaseResponceContent { OrderNum = orderNum };
        }

        internal PromocodesResponceContent GetPromocodesForUser(KeyValuePair<UserIdParam, object> user)
        {
            if (!TryGetGuest(user, out var guest) || guest == null)
                return Error<PromocodesResponceContent>(ResponceStatusCode.USER_NOT_FOUND, "User not found");
            return new PromocodesResponceContent { Promocodes = _promocodes.Values.Where(p => p.CanBeApplied).ToList() };
        }

        internal PromocodesResponceContent SearchPromocode(string number)
        {
            if (number == null || !_promocodes.TryGetValue(number, out var promocode))
                return Error<PromocodesResponceContent>(ResponceStatusCode.PROMOCODE_NOT_FOUND, $"Promocode {number} not found");
            return new PromocodesResponceContent { Promocodes = new List<Promocode> { promocode } };
        }

        internal UserData GetUser(KeyValuePair<UserIdParam, object> user, Action<Guest> change = null)
        {
            if (!TryGetGuest(user, out var guest) || guest == null)
                return Error<UserData>(ResponceStatusCode.USER_NOT_FOUND, "User not found");
            change?.Invoke(guest);
            return ToUserData(guest);
        }

        internal UserData AddUser(string phone, string card)
        {
            if (string.IsNullOrWhiteSpace(phone) && string.IsNullOrWhiteSpace(card))
                return Error<UserData>(ResponceStatusCode.BAD_REQUEST, "Phone or card is required");
            if (!string.IsNullOrWhiteSpace(phone) && Find(UserIdParam.Phone, phone) != null
                || !string.IsNullOrWhiteSpace(card) && Find(UserIdParam.Card, card) != null)
                return Error<UserData>(ResponceStatusCode.USER_ALREADY_EXISTS, "User already exists");
            var guest = new Guest { Phone = string.IsNullOrWhiteSpace(phone) ? null : NormalizePhone(phone), Card = string.IsNullOrWhiteSpace(card) ? null : card.Trim() };
            _guests.Add(guest);
            return ToUserData(guest);
        }

        private Cart Calculate(object products, string[] coupons, object total, Guest guest)
        {
            var items = products == null ? new List<CartItem>()
                : products as IEnumerable<CartItem> ?? JToken.FromObject(products).ToObject<List<CartItem>>();
            var percents = coupons
                .Select(c => _promocodes.TryGetValue(c, out var p) && p.CanBeApplied ? Math.Min(p.DiscountPercent, 100) : 0)
                .Where(pct => pct > 0).ToList();
            var positions = items.Select(i => new CartPosition
            {
                Num = i.Num, Sku = i.Sku, Quantity = i.Quantity, Price = i.Price,
                NewPrice = Math.Round(percents.Aggregate(i.Price, (price, pct) => price * (1 - pct / 100)), 2)
            }).ToList();
            var sum = positions.Sum(p => p.NewPrice);
            var max = guest == null ? 0 : Math.Max(0, Math.Floor(Math.Min(guest.Points, sum / 2)));
            var asked = total == null ? 0 : Math.Floor(Convert.ToDecimal(total, CultureInfo.InvariantCulture));
            var spend = Math.Min(max, Math.Max(0, asked));
            if (spend > 0)
            {
                positions.ForEach(p => p.DiscountPoints = Math.Floor(spend * p.NewPrice / sum));
                var rest = spend - positions.Sum(p => p.DiscountPoints);
                foreach (var p in positions.OrderByDescending(p => p.NewPrice - p.DiscountPoints))
                {
                    var add = Math.Min(rest, Math.Floor(p.NewPrice - p.DiscountPoints));
                    p.DiscountPoints += add;
                    rest -= add;
                }
                positions.ForEach(p => p.NewPrice -= p.DiscountPoints);
            }
            return new Cart
            {
                Positions = positions,
                TotalDiscountPointsMaxForUser = max,
                TotalPoints = guest == null ? 0 : Math.Floor(positions.Sum(p => p.NewPrice) * 0.05m)
            };
        }

        // false only when a guest is named but unknown; no guest named: true with null
        private bool TryGetGuest(KeyValuePair<UserIdParam, object> user, out Guest guest)
        {
            var id = user.Value?.ToString();
            guest = string.IsNullOrWhiteSpace(id) ? null : Find(user.Key, id);
            return guest != null || string.IsNullOrWhiteSpace(id);
        }

        private Guest Find(UserIdParam kind, string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return null;
            return kind == UserIdParam.Card
                ? _guests.FirstOrDefault(g => g.Card == id.Trim())
                : _guests.FirstOrDefault(g => g.Phone != null && g.Phone == NormalizePhone(id));
        }

        private static string[] ToStrings(object value) => value == null ? new string[0]
            : value is string s ? new[] { s }
            : (value as IEnumerable<string> ?? JToken.FromObject(value).ToObject<string[]>()).Where(c => !string.IsNullOrWhiteSpace(c)).ToArray();

        private static UserData ToUserData(Guest guest) => new UserData
        {
            FirstName = guest.FirstName, MiddleName = guest.MiddleName, LastName = guest.LastName, Phone = guest.Phone,
            Email = guest.Email, OriginUserId = guest.Card, Points = guest.Points, Tags = guest.Tags.ToList()
        };

        private static T Error<T>(ResponceStatusCode code, string message) where T : BaseResponceContent, new() =>
            new T { Status = ResponceStatus.Error, StatusCode = code, Message = message };
    }

    public abstract class SailPlayClient
    {
        private readonly SailPlayConfig _config;

        protected SailPlayClient(SailPlayConfig sailPlayConfig) => _config = sailPlayConfig;

        protected RestResponse<T> Send<T>(Func<SailPlayServer, Department, T> work) where T : BaseResponceContent, new()
        {
            var server = SailPlayServer.Current;
            return server.Handle(_config, department => work(server, department));
        }
    }

    public class BasketClient : SailPlayClient, IBasketClient
    {
        public BasketClient(SailPlayConfig sailPlayConfig) : base(sailPlayConfig) { }

        public RestResponse<DepartmentsResponceContent> GetDepartments() => Send((s, d) => s.GetDepartments());

        public RestResponse<BasketResponceContent> AddCategory(string name, string sku, string parentSku = null) =>
            Send((s, d) => s.SaveBasketItem(true, false, name, sku, parentSku));

        public RestResponse<BasketResponceContent> AddProduct(string name, string sku, string parentSku = null) =>
            Send((s, d) => s.SaveBasketItem(false, false, name, sku, parentSku));

        public RestResponse<BasketResponceContent> EditProduct(string name, string sku, string parentSku = null) =>
            Send((s, d) => s.SaveBasketItem(false, true, name, sku, parentSku));
    }

    public class PurchaseClient : SailPlayClient, IPurchaseClient
    {
        public PurchaseClient(SailPlayConfig sailPlayConfig) : base(sailPlayConfig) { }

        // an in-memory SailPlay answers at once: the timeout never runs out
        public RestResponse<CalcData> Calc(Dictionary<CalcParam, object> calcParams, int? forceRequestTimeout = null) =>
            Send((s, d) => s.Calc(calcParams));

        public RestResponse<PurchaseResponceContent> CreatePurchase(Dictionary<CreatePurchaseParam, object> purchaseParams, KeyValuePair<UserIdParam, object> user) =>
            Send((s, d) => s.CreatePurchase(purchaseParams, user));

        public RestResponse<DeletedPurchaseResponceContent> DeletePurchase(string orderNum) => Send((s, d) => s.DeletePurchase(orderNum));
    }

    public class PromocodeClient : SailPlayClient, IPromocodeClient
    {
        public PromocodeClient(SailPlayConfig sailPlayConfig) : base(sailPlayConfig) { }

        public RestResponse<PromocodesResponceContent> GetPromocodesForUser(KeyValuePair<UserIdParam, object> user) =>
            Send((s, d) => s.GetPromocodesForUser(user));

        public RestResponse<PromocodesResponceContent> SearchPromocode(string promocode, KeyValuePair<UserIdParam, object> user = default) =>
            Send((s, d) => s.SearchPromocode(promocode));
    }

    public class LoginClient : SailPlayClient, ILoginClient
    {
        public LoginClient(SailPlayConfig sailPlayConfig) : base(sailPlayConfig) { }

        public RestResponse<LoginResponceContent> Login() => Send((s, d) => new LoginResponceContent { Token = d.Token });
    }

    public class UsersClient : SailPlayClient, IUsersClient
    {
        public UsersClient(SailPlayConfig sailPlayConfig) : base(sailPlayConfig) { }

        public RestResponse<UserData> GetUserInfo(KeyValuePair<UserIdParam, object> user) => Send((s, d) => s.GetUser(user));

        public RestResponse<UserData> AddUser(string phone, string card) => Send((s, d) => s.AddUser(phone, card));

        public RestResponse<UserData> AddTags(KeyValuePair<UserIdParam, object> user, params string[] tags) =>
            Send((s, d) => s.GetUser(user, g => g.Tags.AddRange((tags ?? new string[0]).Where(t => !g.Tags.Contains(t)).Distinct())));

        public RestResponse<UserData> DeleteTags(KeyValuePair<UserIdParam, object> user, params string[] tags) =>
            Send((s, d) => s.GetUser(user, g => g.Tags.RemoveAll(t => tags?.Contains(t) == true)));
    }
}
