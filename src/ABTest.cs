/*
 * Assigns the current user to a named A/B test group and keeps that choice in the Windows
 * registry. Initialize stores the registry path and config location and loads the group
 * configuration through Downloader, and both group methods throw until it has run. A stored
 * registry value always wins; otherwise a weighted random draw over the test's configured groups
 * may pick one, and the result, or the enum's default, is written back and parsed into the
 * caller's enum. NewUserGetRoleGroup draws only for new users, OldUserGetRoleGroup only for
 * existing ones.
 */
using Microsoft.Win32;
using System;
using System.Linq;

namespace ABTestMangage
{
    public static class ABTest
    {

        /// <summary>
        /// 注册表路径
        /// </summary>
        public static string RegPath;
        /// <summary>
        /// 下载地址
        /// </summary>
        public static string DownLoadUrl;
        /// <summary>
        /// 保存地址
        /// </summary>
        public static string SavePath;
        /// <summary>
        /// 是否是已初始化
        /// </summary>
        public static bool IsInitialize;

        #region 价格数据
        /// <summary>
        /// 价格下载地址
        /// </summary>
        public static string PriceDownLoadUrl;
        /// <summary>
        /// 保存地址
        /// </summary>
        public static string PriceSavePath;
        #endregion

        #region ABGroup单例
        /// <summary>
        /// Cached configuration, which ABGroupInstance reloads while its ABGroups is null.
        /// </summary>
        private static ABGroup abGroupInstance;
        #endregion


        /// <summary>
        /// 初始化数据
        /// </summary>
        /// <param name="regPath">注册表路径</param>
        /// <param name="downLoadUrl">下载地址</param>
        /// <param name="savePath">保存地址</param>
        public static void Initialize(string regPath, string downLoadUrl,string savePath)
        {
            if (string.IsNullOrEmpty(regPath) || string.IsNullOrEmpty(downLoadUrl) || string.IsNullOrEmpty(savePath))
            {
                throw new Exception("A/B实验初始化所需参数不能为空");
            }
            RegPath = regPath;
            DownLoadUrl = downLoadUrl;
            SavePath = savePath;
            // Downloader returns a new empty ABGroup rather than null on failure, so this field is
            // set even when the config could not be fetched, and ABGroupInstance then retries.
            abGroupInstance = Downloader.DownLoadConfigFromQny<ABGroup>(DownLoadUrl, SavePath).Item1;
            IsInitialize = true;
        }

        /// <summary>
        /// 获取AB组
        /// </summary>
        /// <typeparam name="Enums"></typeparam>
        /// <param name="testName">abTest的名字</param>
        /// <param name="isNewUser">是否是新用户</param>
        /// <returns></returns>
        public static Enums NewUserGetRoleGroup<Enums>(string testName, bool isNewUser) where Enums : struct, Enum
        {
            if (!IsInitialize) { throw new Exception("请先调用Initialize初始化"); }
            #region 当前用户是否有AB组，如果没有，则分配
            // Registry.GetValue gives null when the key or value is absent, and that is the only
            // case where a new group is drawn.
            string groupName = Registry.GetValue(RegPath, testName, null)?.ToString();
            if (groupName == null)
            {
                //当以前没有分配的时候，如果是新用户，则按配置随机一个分区
                if (isNewUser)
                {
                    if (ABGroupInstance?.ABGroups?.Count() > 0)
                    {
                        // Only the first open entry (IsOpen == 1) whose name matches testName is
                        // used.
                        var showTest = ABGroupInstance?.ABGroups?.FirstOrDefault(x => x.ABTestName == testName && x.IsOpen == 1);
                        if (showTest?.Weights?.Count() > 0)
                        {
                            //计算总权重
                            int all = showTest.Weights.Aggregate(0, (sum, next) => sum + (int)Math.Round((next.Weight * 100), 0));
                            //取随机数
                            int randNum = new Random(Guid.NewGuid().GetHashCode()).Next(0, all);
                            Console.WriteLine("随机数：" + randNum);
                            int weightNum = 0;
                            foreach (var item in showTest.Weights)
                            {
                                weightNum += (int)Math.Round((item.Weight * 100), 0);
                                // Cumulative walk: with weights 30 and 70 and randNum 45, the
                                // first item brings the sum to 30, not above 45, and the second to
                                // 100, so the second group is chosen; a total of 0 makes randNum 0
                                // and no group is chosen.
                                if (weightNum > randNum)
                                {
                                    groupName = item.ABGroupName;
                                    break;
                                }

                            }
                        }
                    }

                }
            }
            // Whatever ends up here is stored, so a user who gets no draw (config missing, test
            // closed, or user type not eligible) keeps the default group on later calls too,
            // because the registry value now exists.
            groupName = groupName ?? default(Enums).ToString();//默认为枚举的默认值
            Registry.SetValue(RegPath, testName, groupName);
            #endregion
            // Parsing ignores case, and a stored name that matches no member of Enums yields the
            // default value.
            return Enum.TryParse(groupName, true, out Enums result) ? result : default;
        }


        /// <summary>
        /// 老用户获取AB组(老用户没有的不再重新分配了)
        /// </summary>
        /// <typeparam name="Enums"></typeparam>
        /// <param name="testName">abTest的名字</param>
        /// <param name="isNewUser">是否是新用户</param>
        /// <returns></returns>
        public static Enums OldUserGetRoleGroup<Enums>(string testName,bool isNewUser) where Enums : struct, Enum
        {
            if (!IsInitialize) { throw new Exception("请先调用Initialize初始化"); }
            #region 当前用户是否有AB组，如果没有，则分配
            string groupName = Registry.GetValue(RegPath, testName, null)?.ToString();
            // Mirror of NewUserGetRoleGroup: a draw happens only when no value is stored and the
            // user is not new.
            if (groupName == null&&!isNewUser)
            {
                //当以前没有分配的时候，如果是老用户，则按配置随机一个分区
                if (ABGroupInstance?.ABGroups?.Count() > 0)
                {
                    var showTest = ABGroupInstance?.ABGroups?.FirstOrDefault(x => x.ABTestName == testName && x.IsOpen == 1);
                    if (showTest?.Weights?.Count() > 0)
                    {
                        //计算总权重
                        int all = showTest.Weights.Aggregate(0, (sum, next) => sum + (int)Math.Round((next.Weight * 100), 0));
                        //取随机数
                        int randNum = new Random(Guid.NewGuid().GetHashCode()).Next(0, all);
                        Console.WriteLine("随机数：" + randNum);
                        int weightNum = 0;
                        foreach (var item in showTest.Weights)
                        {
                            weightNum += (int)Math.Round((item.Weight * 100), 0);
                            if (weightNum > randNum)
                            {
                                groupName = item.ABGroupName;
                                break;
                            }

                        }
                    }
                }
            }
            groupName = groupName ?? default(Enums).ToString();//默认为枚举的默认值
            // As in NewUserGetRoleGroup, the value is written on every call, including a freshly
            // defaulted one.
            Registry.SetValue(RegPath, testName, groupName);
            #endregion
            return Enum.TryParse(groupName, true, out Enums result) ? result : default;
        }

        /// <summary>
        /// 获取AB组
        /// </summary>
        public static ABGroup ABGroupInstance
        {
            get
            {
                // Reloading whenever ABGroups is null means a failed download is retried on each
                // access, each time going to the network.
                if (abGroupInstance?.ABGroups == null)
                {
                    abGroupInstance = Downloader.DownLoadConfigFromQny<ABGroup>(DownLoadUrl, SavePath).Item1;
                }
                return abGroupInstance;
            }
        }

        #region ABGroup数据结构

        /// <summary>
        /// Root of the downloaded JSON config, deserialized by property name.
        /// </summary>
        public class ABGroup
        {
            public ABGroupDetail[] ABGroups { get; set; }
        }

        public class ABGroupDetail
        {
            public string ABTestName { get; set; }

            public string[] ABGroups { get; set; }

            public int IsOpen { get; set; }

            public GroupWeight[] Weights { get; set; }

        }
        /// <summary>
        /// Weight is a fraction scaled by 100 for the draw, and ABGroupName must match an Enums
        /// member name, ignoring case, to parse.
        /// </summary>
        public class GroupWeight
        {
            public string ABGroupName { get; set; }

            public double Weight { get; set; }
        }
        #endregion
    }
}
