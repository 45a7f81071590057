/*
 * A typed pipe message whose data string carries the creation time and is paired with an MD5 check
 * computed over it.
 */
using AppPlugs.Utils;
using System;
using System.Runtime.Serialization;

namespace AppPlugs.PipeMsg
{
    [DataContract]
    public class PipeMsgData
    {
        [DataMember(Name = "type")]
        public int type;
        [DataMember(Name = "data")]
        public string data;
        [DataMember(Name = "check")]
        public string check;
        /// <summary>
        /// data is the JSON of msgData plus ":" and the current tick count, so "{}" becomes
        /// "{}:&lt;ticks&gt;"; check is the MD5 of data between fixed markers.
        /// </summary>
        public PipeMsgData(int msgType,object msgData)
        {
            type = msgType;
            data = StringUtils.ObjectToJson(msgData) + ":" + DateTime.Now.Ticks.ToString();
            check = StringUtils.MD5("Hoo>>" + data + ">>Tovrin");

        }
        public PipeMsgData(int msgType, string msgData)
        {
            type = msgType;
            data = msgData + ":" + DateTime.Now.Ticks.ToString();
            check = StringUtils.MD5("Hoo>>" + data + ">>Tovrin");

        }
        public PipeMsgData()
        {
            
        }
    }
}
