/*
 * Command-line demo that takes a config base URL and a channel name. It initializes ABTest with a
 * registry path, the remote abtest.json and a local copy in a temp folder, then prints the groups
 * given to new and old users. Next it fetches the price offer for the channel and reads the saved
 * price file back. Initialize comes before the group queries, and both price paths are set before
 * the price calls.
 */
using System;
using System.IO;

namespace ABTestMangage.Example
{
    /// <summary>
    /// 分组名与abtest.json中的ABGroupName一致，None为默认值
    /// </summary>
    public enum Group { None, GroupA, GroupB, GroupC }

    public static class Program
    {
        /// <summary>
        /// 用法：ABTestExample.exe 配置地址 渠道名
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: ABTestExample.exe <bucket base url> <channel>");
                return 1;
            }
            string baseUrl = args[0].TrimEnd('/');
            // Both saved JSON copies go into this one temp subfolder.
            string folder = Path.Combine(Path.GetTempPath(), "ABTestExample");

            ABTest.Initialize(@"HKEY_CURRENT_USER\Software\ABTestExample", baseUrl + "/abtest.json", Path.Combine(folder, "abtest.json"));
            // The boolean marks the user as new; the tests expect the new-user call to assign on
            // true and the old-user call to assign on false.
            Console.WriteLine("HomePage (open), new user: " + ABTest.NewUserGetRoleGroup<Group>("HomePage", true));
            Console.WriteLine("PayPage (closed), new user: " + ABTest.NewUserGetRoleGroup<Group>("PayPage", true));
            Console.WriteLine("HomePage, old user: " + ABTest.OldUserGetRoleGroup<Group>("HomePage", false));

            ABTest.PriceDownLoadUrl = baseUrl + "/abprice.json";
            ABTest.PriceSavePath = Path.Combine(folder, "abprice.json");
            ABPriceTestModel offer = ABPriceTest.DynamicPriceCludle(ABTest.PriceDownLoadUrl, ABTest.PriceSavePath, args[1]);
            // A null result covers both a closed offer and a channel absent from the price file.
            if (offer == null)
            {
                Console.WriteLine("no offer is open for channel " + args[1]);
            }
            else
            {
                Console.WriteLine("uninstall offer: " + Describe(offer.uninstall));
                Console.WriteLine("year offer: " + Describe(offer.year));
            }
            // The null-conditional lets a missing saved file print "none" through Describe instead
            // of throwing.
            Console.WriteLine("read back from " + ABTest.PriceSavePath + ": " + Describe(ABPriceTest.GetLocationPriceDaTa()?.uninstall));
            return 0;
        }

        private static string Describe(ABPriceModel model)
        {
            return model == null ? "none" : $"price {model.price}, discount {model.discount}, orginPrice {model.orginPrice}, isflag {model.isflag}";
        }
    }
}
