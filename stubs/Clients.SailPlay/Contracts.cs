// Stand-in for the SailPlay client library's contracts (Clients.SailPlay.*): written from the plug-in's calls.
using System.Collections.Generic;
using Clients.SailPlay.Base;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.ResponceContent;
using RestSharp;

namespace Clients.SailPlay.Enums
{
    public enum ResponceStatus { Ok = 0, Error }

    public enum ResponceStatusCode { OK = 0, AUTH_ERROR, USER_NOT_FOUND, USER_ALREADY_EXISTS, PROMOCODE_NOT_FOUND, PURCHASE_NOT_FOUND, PURCHASE_ALREADY_EXISTS, ITEM_NOT_FOUND, ITEM_ALREADY_EXISTS, BAD_REQUEST }
}

namespace Clients.SailPlay.Params
{
    public enum CalcParam { ProductsParam, CouponsParam, Attributes, DryCalc, Total, CardNumber, PhoneParam }

    public enum CreatePurchaseParam { ProductsParam, CouponsParam, Attributes, DryCalc, TotalParam, OrderNumSailPlay }

    public enum UserIdParam { Phone, Card }

    public enum DryCalcParam { False = 0, True = 1 }
}

namespace Clients.SailPlay.Base
{
    public class BaseResponceContent
    {
        public ResponceStatus Status { get; set; }
        public ResponceStatusCode StatusCode { get; set; }
        public string Message { get; set; }
    }
}

namespace Clients.SailPlay.Models
{
    public class SailPlayConfig
    {
        public string Server { get; set; }
        public string PinCode { get; set; }
        public string StoreDepartmentId { get; set; }
        public string StoreDepartmentKey { get; set; }
    }

    public class UserData : BaseResponceContent
    {
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string OriginUserId { get; set; }
        public decimal Points { get; set; }
        public List<string> Tags { get; set; } = new List<string>();
    }

    public class CartItem
    {
        public int Num { get; set; }
        public string Sku { get; set; }
        public decimal Price { get; set; }
        public decimal Quantity { get; set; }
    }

    public class Department
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public List<DepartmentAttribute> Attributes { get; set; } = new List<DepartmentAttribute>();
        internal string Key { get; set; }
        internal string Pin { get; set; }
        internal string Token { get; set; }
    }

    public class DepartmentAttribute
    {
        public string AttributeName { get; set; }
        public string AttributeValue { get; set; }
    }

    public class Promocode
    {
        public string Number { get; set; }
        public bool CanBeApplied { get; set; }
        public decimal DiscountPercent { get; set; }
        public List<MarketingAction> PossibleMarketingAction { get; set; } = new List<MarketingAction>();
    }

    public class MarketingAction
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
        public string Description { get; set; }
    }

    public class BasketItem
    {
        public string Sku { get; set; }
        public string Name { get; set; }
        public string ParentSku { get; set; }
    }
}

namespace Clients.SailPlay.ResponceContent
{
    public class CalcData : BaseResponceContent { public Cart Cart { get; set; } }

    public class Cart
    {
        public decimal TotalPoints { get; set; }
        public decimal TotalDiscountPointsMaxForUser { get; set; }
        public List<CartPosition> Positions { get; set; } = new List<CartPosition>();
    }

    public class CartPosition
    {
        public int Num { get; set; }
        public string Sku { get; set; }
        public decimal Quantity { get; set; }
        public decimal Price { get; set; }
        public decimal NewPrice { get; set; }
        public decimal DiscountPoints { get; set; }
    }

    public class PurchaseResponceContent : BaseResponceContent { public Purchase Purchase { get; set; } }

    public class DeletedPurchaseResponceContent : BaseResponceContent
    {
        public string OrderNum { get; set; }
    }

    public class DepartmentsResponceContent : BaseResponceContent { public List<Department> Departments { get; set; } }

    public class PromocodesResponceContent : BaseResponceContent { public List<Promocode> Promocodes { get; set; } }

    public class LoginResponceContent : BaseResponceContent { public string Token { get; set; } }

    public class BasketResponceContent : BaseResponceContent { }
}

namespace Clients.SailPlay.Interfaces
{
    public interface IBasketClient
    {
        RestResponse<DepartmentsResponceContent> GetDepartments();
        RestResponse<BasketResponceContent> AddCategory(string name, string sku, string parentSku = null);
        RestResponse<BasketResponceContent> AddProduct(string name, string sku, string parentSku = null);
        RestResponse<BasketResponceContent> EditProduct(string name, string sku, string parentSku = null);
    }

    public interface IPurchaseClient
    {
        RestResponse<CalcData> Calc(Dictionary<CalcParam, object> calcParams, int? forceRequestTimeout = null);
        RestResponse<PurchaseResponceContent> CreatePurchase(Dictionary<CreatePurchaseParam, object> purchaseParams, KeyValuePair<UserIdParam, object> user);
        RestResponse<DeletedPurchaseResponceContent> DeletePurchase(string orderNum);
    }

    public interface IPromocodeClient
    {
        RestResponse<PromocodesResponceContent> GetPromocodesForUser(KeyValuePair<UserIdParam, object> user);
        RestResponse<PromocodesResponceContent> SearchPromocode(string promocode, KeyValuePair<UserIdParam, object> user = default);
    }

    public interface ILoginClient
    {
        RestResponse<LoginResponceContent> Login();
    }

    public interface IUsersClient
    {
        RestResponse<UserData> GetUserInfo(KeyValuePair<UserIdParam, object> user);
        RestResponse<UserData> AddUser(string phone, string card);
        RestResponse<UserData> AddTags(KeyValuePair<UserIdParam, object> user, params string[] tags);
        RestResponse<UserData> DeleteTags(KeyValuePair<UserIdParam, object> user, params string[] tags);
    }
}
