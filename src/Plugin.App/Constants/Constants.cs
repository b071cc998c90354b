namespace Plugin.App.Constants
{
    /// <summary> Имена сущностей iikoFront и SailPlay, которые использует плагин </summary>
    public static class SailPlayConstants
    {
        /// <summary> Блюдо, в комментарии которого выводится информация о госте </summary>
        public const string CommentProductName = "Гость SailPlay";

        /// <summary> Тип оплаты баллами </summary>
        public const string PointsPaymentTypeName = "Баллы SailPlay";

        /// <summary> Тип скидки SailPlay </summary>
        public const string DiscountTypeName = "Скидка SailPlay";

        /// <summary> Тег гостя, зачекиненного в заведении </summary>
        public const string CheckInTag = "Чекин";
    }
}
