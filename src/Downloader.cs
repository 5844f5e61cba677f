/*
 * Fetches a JSON config over HTTP with a timeout, saves it to disk, and deserializes the saved
 * file, falling back to the previous copy when the download fails. WebClientPro supplies the
 * timeout that DownLoadConfigFromQny uses.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Text;

namespace ABTestMangage
{
    public class Downloader
    {
        /// <summary>
        /// 通过七牛云获取配置
        /// 下载到本地后再读取
        /// </summary>
        /// <typeparam name="T">返回类型</typeparam>
        /// <param name="url">Url地址</param>
        /// <param name="path">文件保存地址</param>
        /// <returns></returns>
        public static Tuple<T, string> DownLoadConfigFromQny<T>(string url, string path) where T : new()
        {
            try
            {
                // Creates the target folder first so the write does not fail on a missing
                // directory.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                try
                {
                    using (WebClientPro webClient = new WebClientPro(5000)
                    {
                        Encoding = Encoding.UTF8
                    })
                    {
                        // The file is written only after the whole body arrives, so a failed
                        // download leaves any earlier copy intact.
                        File.WriteAllBytes(path, webClient.DownloadData(new Uri(url)));
                    }
                }
                catch (Exception) when (File.Exists(path))
                {
                    //下载失败时读取本地已保存的文件
                }
                // Reached after a successful download, or after a failed one when a saved file
                // exists; a failure with no file skips the filter and ends in the outer catch.
                string jsonString = File.ReadAllText(path);
                var info = JsonConvert.DeserializeObject<T>(jsonString);
                if (info == null)
                {
                    return new Tuple<T, string>(new T(), "七牛云Json数据解析失败");
                }
                return new Tuple<T, string>(info, "七牛云Json数据解析成功");

            }
            catch (Exception ex)
            {
                // Callers always get a usable T and never null, and the second item carries the
                // status or exception message.
                return new Tuple<T, string>(new T(), ex.Message);
            }
        }
    }
    public class WebClientPro : WebClient
    {
        public int Timeout { get; set; }
        public WebClientPro(int timeout = 5000)
        {
            Timeout = timeout;
        }
        protected override WebRequest GetWebRequest(Uri address)
        {
            HttpWebRequest webRequest = ((HttpWebRequest)base.GetWebRequest(address));
            // The same millisecond value limits both the wait for a response and each stream read.
            webRequest.Timeout = Timeout;
            webRequest.ReadWriteTimeout = Timeout;
            return webRequest;
        }
    }
}
