/*
 * JSON helpers built on DataContractJsonSerializer, used for reply envelopes, cached lists and
 * pipe messages, plus an MD5 hex helper used for signatures.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace AppPlugs.Utils
{
    public class StringUtils
    {

        public void DSX()
        {
            Console.WriteLine("DSX");
        }
        /// <summary>
        /// obj only supplies the target type; any failure, including malformed JSON, returns null
        /// instead of throwing.
        /// </summary>
        public static object JsonToObject(string jsonString, object obj)
        {
            try
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(obj.GetType());
                MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(jsonString));
                return ser.ReadObject(stream);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Serializes using the runtime type of obj and decodes the buffered bytes as UTF-8.
        /// </summary>
        public static string ObjectToJson(object obj)
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(obj.GetType());
            MemoryStream stream = new MemoryStream();
            ser.WriteObject(stream, obj);

            byte[] dataBytes = new byte[stream.Length];
            stream.Position = 0;
            stream.Read(dataBytes, 0, (int)stream.Length);
            return Encoding.UTF8.GetString(dataBytes);
        }
        /// <summary>
        /// Returns the 32-character lowercase hex MD5 of str's bytes in the system default
        /// encoding, so non-ASCII input can hash differently under different code pages. On an
        /// exception, str comes back unchanged.
        /// </summary>
        public static string MD5(string str)
        {
            try
            {
                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                byte[] data = Encoding.Default.GetBytes(str);//将字符编码为一个字节序列
                byte[] md5data = md5.ComputeHash(data);//计算data字节数组的哈希值
                md5.Clear();
                string str2 = "";
                for (int i = 0; i < md5data.Length; i++)
                {
                    // Each byte is padded to two hex digits: 0x0A gives "A", then "0A", which is
                    // lowercased to "0a" below.
                    str2 += md5data[i].ToString("X").PadLeft(2, '0');
                }
                str = str2.ToLower();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return str;
        }

    }



}
