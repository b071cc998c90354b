/*
 * Shares one static subject for publishing and observing split orders.
 */
using Resto.Front.Api.Data.Orders;
using System.Reactive.Subjects;

namespace Plugin.App.EventsHandlers
{
    public static class RxEventHandler
    {
        public static ISubject<IOrder> OrderSplitHandler { get; } = new Subject<IOrder>();
    }
}
