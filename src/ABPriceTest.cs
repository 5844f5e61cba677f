/*
 * Fetches a JSON price configuration over HTTP, saves it to a local file, and turns the entry for
 * one channel under its "abPrice" object into an ABPriceTestModel. DynamicPriceCludle stores the
 * URL, save path and channel in static fields, then DynamicPriceDown streams the response to disk
 * and dynamicPriceLoadOver reads that file back for analyticalPriceData to parse.
 * GetLocationPriceDaTa parses the last saved file without a network call. The static fields must
 * be set before the other methods run, and every failure path ends in null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace ABTestMangage
{
    public class ABPriceTest
    {
        /// <summary>
        /// Used by DynamicPriceDown as the request address and set only by DynamicPriceCludle.
        /// </summary>
        public static string price_url;

        /// <summary>
        /// dynamicPriceLoadOver and GetLocationPriceDaTa read this file, while DynamicPriceDown
        /// writes to its own savePath argument, so both must name the same file for freshly
        /// downloaded data to be parsed.
        /// </summary>
        public static string dynamicLocationPath;

        /// <summary>
        /// Key that analyticalPriceData uses to pick this channel's entry inside "abPrice".
        /// </summary>
        public static string ChannelName;

        public static ABPriceTestModel DynamicPriceCludle(string url, string savePath, string channelName)
        {
            try
            {
                ChannelName = channelName;
                price_url = url;
                //下生成地址
                dynamicLocationPath = savePath;
                return DynamicPriceDown(savePath);
            }
            catch (Exception)
            {
                return null;
            }

        }

        /// <summary>
        /// 把文件下载到指定目录
        /// </summary>
        /// <param name="savePath">储存文件路径</param>
        public static ABPriceTestModel DynamicPriceDown(string savePath)
        {
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(price_url);

                using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                using (var responseStream = webResponse.GetResponseStream())
                using (var fileStream = new FileStream(savePath, FileMode.Create))
                {
                    // The response is copied in 5120-byte chunks until Read returns 0, and
                    // FileMode.Create replaces any earlier file.
                    byte[] buffer = new byte[5120];
                    var readSize = responseStream.Read(buffer, 0, buffer.Length);

                    while (readSize > 0)
                    {
                        // 下载文件

                        fileStream.Write(buffer, 0, readSize);
                        readSize = responseStream.Read(buffer, 0, buffer.Length);
                    }
                }
                //请求下载结束
                return dynamicPriceLoadOver();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return null;
            }
        }

        #region 请求到数据后保存文件
        /// <summary>
        /// 请求成功
        ///读取保存的数据
        /// </summary>
        public static ABPriceTestModel dynamicPriceLoadOver()
        {
            string jsonText = "";
            if (File.Exists(dynamicLocationPath))
            {
                jsonText = File.ReadAllText(dynamicLocationPath);
            }
            return analyticalPriceData(jsonText);
        }
        #endregion

        #region 解析数据
        public static ABPriceTestModel analyticalPriceData(string textContent)
        {
            Dictionary<object, object> dic = JsonConvert.DeserializeObject<Dictionary<object, object>>(textContent);
            // Empty text deserializes to null, so a missing or empty file ends in a null result.
            if (dic != null)
            {
                dic.TryGetValue("abPrice", out var abPrice);

                // The abPrice value is serialized, parsed as a JObject and indexed by ChannelName,
                // and that channel's token is deserialized into the model; a channel name that is
                // absent yields a null model.
                var abObj = JsonConvert.DeserializeObject<ABPriceTestModel>(JsonConvert.SerializeObject(JObject.Parse(JsonConvert.SerializeObject(abPrice))[ChannelName]));
                // The model is returned only when its uninstall section exists with isOpen "1";
                // whether other sections are filled does not matter.
                if (abObj?.uninstall!=null && abObj.uninstall.isOpen.Equals("1"))
                {
                    return abObj;
                }
            }
            return null;
        }
        #endregion

        /// <summary>
        /// 如下下载，则加载本地的，如没有，则返回null
        /// </summary>
        /// <returns></returns>
        public static ABPriceTestModel GetLocationPriceDaTa()
        {
            try
            {
                // Reads whatever the last download left on disk, and an empty file is treated like
                // a missing one.
                if (File.Exists(dynamicLocationPath))
                {
                    string jsonText = File.ReadAllText(dynamicLocationPath);
                    if (!string.IsNullOrEmpty(jsonText))
                    {
                        return analyticalPriceData(jsonText);
                    }
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Per-channel price sections, filled by property name from the channel's JSON entry.
    /// </summary>
    public class ABPriceTestModel
    {
        public ABPriceModel expert { get; set; }

        public ABPriceModel permanent { get; set; }

        public ABPriceModel year { get; set; } //用来表示年的

        public ABPriceModel moon { get; set; } //用来表示月的

        public ABPriceModel retain { get; set; } //使用中途挽留弹窗的配置

        public ABPriceModel quit { get; set; } //用来表示退出挽留的配置

        public ABPriceModel uninstall { get; set; } //用来表示卸载挽留弹窗的配置
    }
    /// <summary>
    /// All values are strings, and isOpen is compared with the literal "1".
    /// </summary>
    public class ABPriceModel
    {
        public string isOpen { get; set; } //用来表示是否需要调用资源包的开关

        public string discount { get; set; } //用来表示弹窗的折扣

        public string price { get; set; } //用来表示弹窗的价格

        public string isflag { get; set; } //用来表示是否需要显示红色折扣弹窗

        public string orginPrice { get; set; } //用来表示原来的价格
    }
}
