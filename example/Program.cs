/*
 * Runs an interactive console session against a Front. Host output goes to standard output and
 * host prompts read the next standard-input line. Every other line is one command, and its first
 * word selects the action. The variable order holds the current order: the order and delivery
 * commands set it, and most other commands use it. Any exception a command throws is printed and
 * the loop reads the next line; this includes the NullReferenceException from an order command
 * given before any order is selected. The loop ends on end of input or on quit, and disposing the
 * Front then disposes the plug-in.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Clients.Payload;
using Newtonsoft.Json;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using TerminalService.Sdk;

namespace Example
{
    /// <summary>
    /// Plays iikoFront and the remote services: one command a line from standard input, printing what the host shows.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var folder = args.FirstOrDefault() ?? Path.Combine(Path.GetTempPath(), "sailplay-example");
            using var front = new Front(folder);
            front.Host.Output = text => Console.WriteLine(text);
            // The prompt title is ignored, so whenever the host asks for input it takes the next
            // console line; answers are typed between commands.
            front.Host.InputProvider = title => Console.ReadLine();
            Console.WriteLine($"Плагин запущен, файлы плагина: {folder}");
            Console.WriteLine("Кнопки заказа: " + string.Join(", ", front.Host.OrderScreenButtons));
            Console.WriteLine("Меню плагинов: " + string.Join(", ", front.Host.PluginsMenuItems));

            IOrder order = null;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                // rest is the text after the command word, trimmed; for "add Soup 2" it is "Soup
                // 2".
                var rest = line.Substring(line.IndexOf(words[0], StringComparison.Ordinal) + words[0].Length).Trim();
                try
                {
                    switch (words[0])
                    {
                        case "quit": return;
                        case "order":
                            // Given a number, this selects the existing order whose Number
                            // matches, and First throws if none does; with no number it opens a
                            // new order.
                            order = words.Length > 1
                                ? front.Host.GetOrders(true, true).First(o => o.Number.ToString() == words[1])
                                : front.Host.OpenOrder();
                            front.Host.ShowOrderEditScreen(order.Id);
                            Console.WriteLine($"Заказ {order.Number} {order.Id}");
                            break;
                        case "add":
                            // The amount comes from the last word only when there are at least
                            // three words and that word parses. "add Soup 2" gives 2 and the name
                            // "Soup"; "add Soup" gives 1 and the whole rest as the name; "add Soup
                            // 1" gives 1 and cuts the trailing number from the name.
                            var amount = words.Length > 2 && decimal.TryParse(words.Last(), out var a) ? a : 1;
                            var name = amount == 1 && !decimal.TryParse(words.Last(), out _) ? rest : rest.Substring(0, rest.LastIndexOf(' '));
                            front.Host.AddOrderItem(order.Id, Product(front, name), amount);
                            break;
                        case "promocode":
                            var status = front.Resolve<ILoyaltySailPlayService>().CheckPromocode(rest);
                            // The coupon is added only when the status is Ok, but the status is
                            // printed in every case.
                            if (status == Plugin.App.Services.SailPlay.LoyaltySailPlayService.PromocodeStatus.Ok)
                                front.Resolve<IOrderCouponService>().AddCoupon(order, rest, front.Host);
                            Console.WriteLine($"Промокод {rest}: {status}");
                            break;
                        case "remove":
                            // Reads the order again by Id and deletes the first non-deleted
                            // product item with exactly that name, authenticating with the same
                            // PIN the session logged in with.
                            front.Host.DeleteOrderItem(order, front.Host.GetOrderById(order.Id).Items.OfType<IOrderProductItem>().First(i => !i.Deleted && i.Product.Name == rest), front.Host.AuthenticateByPin("1111"));
                            break;
                        case "client": front.Host.AddGuestToOrder(order.Id, rest); break;
                        case "scan": Console.WriteLine(front.Host.ScanBarcode(order.Id, rest) ? "Код принят плагином" : "Код не принят"); break;
                        case "button": Console.WriteLine(front.Host.PressOrderButton(order.Id, rest) ? "Нажата" : "Нет такой кнопки"); break;
                        case "menu": Console.WriteLine(front.Host.PressPluginsMenuItem(rest) ? "Нажат" : "Нет такого пункта"); break;
                        case "bill": if (front.Host.PrintBill(order.Id) == null) Console.WriteLine("Пречек не напечатан"); break;
                        case "cancelbill": front.Host.CancelBill(order.Id); break;
                        case "addpay":
                            // The payment type is the first whose name plus a space starts rest,
                            // so type names may contain spaces. The remainder, such as " 200" from
                            // "addpay <type> 200", parses as the sum because decimal.Parse accepts
                            // leading whitespace.
                            var type = front.Host.GetPaymentTypes().First(t => rest.StartsWith(t.Name + " "));
                            var payment = front.Host.AddPayment(order.Id, type, decimal.Parse(rest.Substring(type.Name.Length)));
                            Console.WriteLine(payment == null ? "Оплата не добавлена" : $"Оплата {type.Name} {payment.Sum}");
                            break;
                        // Pays with whichever payment type GetPaymentTypes returns first.
                        case "pay": front.Host.ShowPayScreen(order.Id); front.Host.PayAndClose(order.Id, front.Host.GetPaymentTypes().First()); break;
                        case "storno": front.Host.Storno(order.Id); break;
                        case "split":
                            Console.WriteLine("Новые заказы: " + string.Join(", ", front.Host.SplitByCashRegisters(order.Id).Select(o => o.Number)));
                            break;
                        case "delivery":
                            // A first argument of "-" becomes null and the second is passed
                            // unchanged. Everything after them is rejoined and split on commas
                            // into product names, so names with spaces work. The new delivery
                            // becomes the current order.
                            order = front.Host.OpenDeliveryOrder(words[1] == "-" ? null : words[1], words[2],
                                string.Join(" ", words.Skip(3)).Split(',').Select(p => Product(front, p.Trim())).ToArray());
                            Console.WriteLine($"Доставка {order.Number}");
                            break;
                        case "task":
                            var terminal = front.Resolve<LocalTerminalService>();
                            // The task method is the second word, and the payload is the rest of
                            // the line after it.
                            var taskId = terminal.CreateTask(words[1], rest.Substring(words[1].Length).Trim());
                            // Completions are read as soon as CreateTask returns, so a completion
                            // not yet recorded at that point is reported as no answer.
                            var completion = terminal.Completions.LastOrDefault(c => c.TaskId == taskId);
                            Console.WriteLine(completion == null ? $"Задача {words[1]}: ответ не пришёл" : $"Задача {completion.Method}: {completion.Status} {completion.ResultJson}");
                            break;
                        case "payload": Console.WriteLine(PayloadStore.TryGetJson(rest) ?? "Нет такого payload"); break;
                        case "diag":
                            foreach (var item in front.Resolve<IDiagnosticService>().GetDiagnosticItems())
                                Console.WriteLine($"{item.DiagnosticKey}: {(item.Success ? "ок" : "ошибка")} {item.Description}");
                            break;
                        // Everything after the path is rejoined with single spaces to form the
                        // value.
                        case "config": SetConfig(front.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>(), words[1], string.Join(" ", words.Skip(2))); break;
                        case "show": Show(front, order); break;
                        // Seconds are parsed as a double, so fractions such as 0.5 work.
                        case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1]))); break;
                        default: Console.WriteLine("Неизвестная команда"); break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Ошибка: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Matches the host's products by exact name; First throws when nothing matches, and Main
        /// reports that as an error.
        /// </summary>
        private static Resto.Front.Api.Data.Assortment.IProduct Product(Front front, string name) =>
            front.Host.GetProductsByHostRestraunt().First(p => p.Name == name);

        /// <summary> config Name value, config OrderHandlingRule.SendingHallOrders true, config OrderHandlingRule.SourcesForSendig a,b </summary>
        private static void SetConfig(RemoteConfigurationService<SailPlayPluginConfig> service, string path, string value)
        {
            // The path is resolved by reflection one property at a time, and an unknown name makes
            // GetProperty return null so the next call throws. Nested objects are changed in
            // place, which is why saving config also saves them.
            var config = service.Load();
            object target = config;
            var names = path.Split('.');
            foreach (var name in names.Take(names.Length - 1))
                target = target.GetType().GetProperty(name).GetValue(target);
            var property = target.GetType().GetProperty(names.Last());
            // Strings are stored as typed. A List<string> property gets the value split on commas
            // without trimming and passed through JSON, so "a,b" becomes ["a","b"]. Any other type
            // is parsed as JSON, so "true" becomes a bool.
            property.SetValue(target, property.PropertyType == typeof(string)
                ? value
                : JsonConvert.DeserializeObject(property.PropertyType == typeof(System.Collections.Generic.List<string>)
                    ? JsonConvert.SerializeObject(value.Split(','))
                    : value, property.PropertyType));
            service.Save(config);
            Console.WriteLine($"{path} = {value}");
        }

        private static void Show(Front front, IOrder order)
        {
            if (order != null)
            {
                // Read again by Id rather than taken from the instance kept in the loop, so the
                // listing shows changes made after the order was selected.
                order = front.Host.GetOrderById(order.Id);
                Console.WriteLine($"Заказ {order.Number}: {order.Status}, сумма {order.FullSum}, итого {order.ResultSum}");
                // Deleted product items are skipped, and items that are not product items are not
                // listed.
                foreach (var item in order.Items.OfType<IOrderProductItem>().Where(i => !i.Deleted))
                    Console.WriteLine($"  {item.Product.Name} x{item.Amount} = {item.ResultSum} {item.Comment}");
                foreach (var payment in order.Payments)
                    Console.WriteLine($"  оплата {payment.Type.Name}: {payment.Sum}");
                foreach (var discount in order.Discounts)
                    Console.WriteLine($"  скидка {discount.DiscountType.Name}: {discount.Sum}");
                if (order is IDeliveryOrder delivery && delivery.IsProblem)
                    Console.WriteLine($"  проблемная доставка: {delivery.ProblemComment}");
                foreach (var id in order.CustomerIds)
                    Console.WriteLine($"  гость {front.Host.GetClientById(id).Name}");
            }

            // The SailPlay server state is printed even when no order is selected.
            foreach (var guest in front.SailPlay.Guests)
                Console.WriteLine($"SailPlay: {guest.FirstName} {guest.Phone} {guest.Card}: {guest.Points} баллов, теги: {string.Join(",", guest.Tags)}");
            foreach (var purchase in front.SailPlay.Purchases)
                Console.WriteLine($"SailPlay покупка {purchase.OrderNum}: списано {purchase.PointsSpent}, начислено {purchase.PointsEarned}");
            foreach (var category in front.SailPlay.Categories)
                Console.WriteLine($"SailPlay категория {category.Sku}: {category.Name}");
            foreach (var product in front.SailPlay.Products)
                Console.WriteLine($"SailPlay товар {product.Sku}: {product.Name}, категория {product.ParentSku ?? "нет"}");
        }
    }
}
