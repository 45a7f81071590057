/*
 * Posts JSON requests to the service and unwraps its code/data/msg envelope. Each request goes
 * through one shared HttpClient to BaseAppUrl plus a relative path and carries signed headers from
 * SetTheHeader. GetDataFrom and GetDataArrFrom parse the reply, record network failure or success
 * in PlugManager, and substitute a fixed success body for paths containing "sts/appDownload".
 * CreateTheNetTask and CreateTheNetArrTask reduce the envelope to its data, or to the default on
 * any non-zero code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;

namespace AppPlugs.Utils
{
    class NetWorks
    {

        public static readonly bool IS_REAL = true;
        /// <summary>
        /// One HttpClient serves all requests, so connections are reused rather than opened per
        /// call.
        /// </summary>
        private static readonly HttpClient HttpClientWork = new HttpClient();
        /// <summary>
        /// IS_REAL is fixed to true, so the base URL comes from PubDef.BaseRealUrl.
        /// </summary>
        public static readonly string BaseUrl = IS_REAL ? PubDef.BaseRealUrl : PubDef.BaseDevUrl;



        private static readonly string BaseAppUrl = BaseUrl + "/as-service/as1.0/app/";
        public static string NormalReqStr;

        /// <summary>
        /// Returns the data list when code is 0, or null when the envelope is null or has a
        /// non-zero code, such as -100 after a failed request.
        /// </summary>
        public static async Task<List<T>> CreateTheNetArrTask<T>(string url, string paramJson)
        {

            MessageArrRes<T> responses = await GetDataArrFrom<T>(url, paramJson);
            if (responses == null || responses.code != 0)
            {
                return default(List<T>);
            }
            else
            {

                return responses.data;

            }
        }
        public static async Task<MessageArrRes<T>> GetDataArrFrom<T>(string url, string paramJson)
        {
            StringContent formContent = new StringContent(paramJson);
            SetTheHeader(formContent, null);
            MessageArrRes<T> responses = null;
            try
            {
                // Any exception while sending or reading leaves responses null; an unparsable body
                // does too, because JsonToObject returns null.
                HttpResponseMessage message = await HttpClientWork.PostAsync(BaseAppUrl + url, formContent);
                string msgData = await message.Content.ReadAsStringAsync();
                responses = (MessageArrRes<T>)StringUtils.JsonToObject(msgData, new MessageArrRes<T>());
            }
            catch (Exception e)
            {
                Console.WriteLine("GetDataArrFrom==>" + e.Message);
            }
            // For appDownload reporting the reply is replaced by a fixed success body, and
            // PlugManager's network state is left alone.
            if (url.Contains("sts/appDownload"))
            {
                responses = (MessageArrRes<T>)StringUtils.JsonToObject("{\"code\":0,\"data\":\"ok\"}", new MessageArrRes<T>());
            }
            else
            {
                // A null result becomes code -100 with a message and flags a network error; a
                // parsed reply clears that flag.
                if (responses == null)
                {
                    responses = new MessageArrRes<T>
                    {
                        code = -100,
                        msg = "网络或服务器异常"
                    };
                    AppPlug.PlugManager.GetInstance().SetNetError(true, false);
                }
                else
                {
                    AppPlug.PlugManager.GetInstance().SetNetError(false, true);
                    // Code 0 with no data gets an empty list, so callers can enumerate it.
                    if (responses.code == 0 && responses.data == null)
                    {
                        responses.data = new List<T>();
                    }
                }
            }
            return responses;
        }
        /// <summary>
        /// Returns data only for code 0; a null envelope or any other code gives default(T).
        /// </summary>
        public static async Task<T> CreateTheNetTask<T>(string url, string paramJson)
        {

            MessageRes<T> responses = await GetDataFrom<T>(url, paramJson);
            if (responses == null)
            {
                return default(T);
            }
            if (responses.code != 0)
            {
                return default(T);
            }
            else
            {

                return responses.data;

            }
        }
        public static async Task<MessageRes<T>> GetDataFrom<T>(string url, string paramJson)
        {
            MessageRes<T> responses = null;
            try
            {
                // Unlike GetDataArrFrom, building the content and headers happens inside the try,
                // so a failure there also yields the -100 envelope.
                StringContent formContent = new StringContent(paramJson);
                SetTheHeader(formContent, null);
                HttpResponseMessage message = await HttpClientWork.PostAsync(BaseAppUrl + url, formContent);
                string msgData = await message.Content.ReadAsStringAsync();
                responses = (MessageRes<T>)StringUtils.JsonToObject(msgData, new MessageRes<T>());
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
            if (url.Contains("sts/appDownload"))
            {
                responses = (MessageRes<T>)StringUtils.JsonToObject("{\"code\":0,\"data\":\"ok\"}", new MessageRes<T>());
            }
            else
            {
                if (responses == null)
                {
                    responses = new MessageRes<T>
                    {
                        code = -100,
                        msg = "网络或服务器异常"
                    };
                    AppPlug.PlugManager.GetInstance().SetNetError(true, false);
                }
                else
                {
                    AppPlug.PlugManager.GetInstance().SetNetError(false, true);
                    // Code 0 with null data is parsed again from a fixed body: for T = string,
                    // data becomes "ok". When that body cannot be parsed into T, JsonToObject
                    // returns null and the original envelope is kept.
                    if (responses.code == 0 && responses.data == null)
                    {
                        responses = (MessageRes<T>)StringUtils.JsonToObject("{\"code\":0,\"data\":\"ok\"}", new MessageRes<T>()) ?? responses;
                    }
                }
            }

            return responses;
        }
        /// <summary>
        /// Builds the signing headers for either a StringContent or a WebClient. time is the number
        /// of milliseconds from a fixed DateTime to local now. h-sign is the lowercase MD5 hex of
        /// uuid, each header name with its value in order, and uuid again.
        /// </summary>
        public static void SetTheHeader(StringContent formContent, WebClient client)
        {
            DateTime JAN_1_1970 = new DateTime(1970, 1, 1, 8, 0, 0, 0);
            string time = ((DateTime.Now.Ticks - JAN_1_1970.Ticks) / TimeSpan.TicksPerMillisecond).ToString();
            string uuid = "YOUR_SIGN_UUID";
            string info = "{\"cdd\":\"NONE\",\"sid\":\"" + 1 + "\",\"ct\":\"9\"}";
            string key = "YOUR_ACCESS_ID";


            string headerKey = uuid + "h-access-id" + key + "h-time" + time + "h-info" + info + uuid;


            if (formContent != null)
            {
                formContent.Headers.Add("h-info", info);
                formContent.Headers.Add("h-access-id", key);
                formContent.Headers.Add("h-time", time);
                formContent.Headers.Add("h-sign", StringUtils.MD5(headerKey));
                // The body is labelled as JSON after the signing headers have been added.
                formContent.Headers.ContentType.MediaType = "application/json";
            }
            if (client != null)
            {
                client.Headers.Add("h-info", info);
                client.Headers.Add("h-access-id", key);
                client.Headers.Add("h-time", time);
                client.Headers.Add("h-sign", StringUtils.MD5(headerKey));
            }
        }
    }
    /// <summary>
    /// Reply envelope: code 0 means success, msg carries the message and data the payload.
    /// </summary>
    [DataContract]

    public class MessageRes<T>
    {
        [DataMember(Name = "code")]
        public int code;
        [DataMember(Name = "data")]
        public T data;
        [DataMember(Name = "msg")]
        public string msg;
    }
    /// <summary>
    /// The same envelope with a list payload.
    /// </summary>
    [DataContract]

    public class MessageArrRes<T>
    {
        [DataMember(Name = "code")]
        public int code;
        [DataMember(Name = "data")]
        public List<T> data;
        [DataMember(Name = "msg")]
        public string msg;
    }
    public class NormalReq
    {
        public string token;
    }
}
