using System;
using Clients.SailPlay.ResponceContent;

namespace Plugin.App.Models.Tasks
{
    /// <summary> Задача чекина гостя </summary>
    public class GuestCheckinPayload
    {
        public Guid OrderId { get; set; }
        public string GuestPhone { get; set; }
        public string GuestCard { get; set; }
        public decimal BonusesSpend { get; set; }
        public bool IsBonusesSpendMax { get; set; }
    }

    /// <summary> Задача списания баллов </summary>
    public class WriteOffPayload
    {
        public Guid OrderId { get; set; }
        public decimal BonusesSpend { get; set; }
        public bool IsBonusesSpendMax { get; set; }
    }

    /// <summary> Результат чекина гостя </summary>
    public class GuestCheckinResult
    {
        public WriteOffResult WriteOffResult { get; set; }
        public CalcData CalcData { get; set; }
    }

    /// <summary> Результат списания баллов </summary>
    public class WriteOffResult
    {
        public decimal BonusesSpend { get; set; }
        public string WarnMessage { get; set; }
    }

    /// <summary> Результат невыполненной задачи </summary>
    public class TaskFailedResult
    {
        public string ErrorMessage { get; set; }
    }
}
