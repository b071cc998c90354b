namespace Plugin.App.Enums
{
    /// <summary> Способ чекина гостя </summary>
    public enum CheckInType
    {
        Unknown,
        Card,
        Phone
    }

    /// <summary> С какого экрана открывается окно лояльности </summary>
    public enum OpenKind
    {
        QuickCheckin
    }
}
