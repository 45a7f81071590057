/*
 * Data contracts serialized as JSON under the member names given in each attribute. AppInfo
 * describes one app together with the download progress AppDownload keeps on it: state, percent,
 * local path, formatted speed and error code. AppInfoForPipe is a smaller progress record that
 * carries raw speed and size values instead of text.
 */
using System.Runtime.Serialization;

namespace AppPlugs
{
    [DataContract]
    public class AppInfo
    {
        [DataMember(Name = "appId")]
        public int appId { get; set; }

        [DataMember(Name = "appName")]
        public string appName { get; set; }

        [DataMember(Name = "downloadUrl")]
        public string downloadUrl { get; set; }

        [DataMember(Name = "iconImg")]
        public string iconImg { get; set; }

        [DataMember(Name = "sizeStr")]
        public string sizeStr { get; set; }

        [DataMember(Name = "size")]
        public long size { get; set; }

        [DataMember(Name = "versionNo")]
        public string versionNo { get; set; }

        /// <summary>
        /// AppDownload sets 1 while downloading, 2 when paused, 3 once installing starts and 6 on
        /// failure.
        /// </summary>
        [DataMember(Name = "State")]
        public int State { get; set; }

        [DataMember(Name = "upPercent")]
        public int upPercent { get; set; }

        [DataMember(Name = "DownLoadPath")]
        public string DownLoadPath { get; set; }

        /// <summary>
        /// Speed text such as "2.50M/s", which AppDownload builds from the raw speed value.
        /// </summary>
        [DataMember(Name = "PeaceStr")]
        public string PeaceStr { get; set; }

        [DataMember(Name = "errorCode")]
        public int errorCode { get; set; }
    }
    [DataContract]
    public class AppInfoForPipe
    {
        [DataMember(Name = "appName")]
        public string appName { get; set; }

        [DataMember(Name = "State")]
        public int State { get; set; }

        [DataMember(Name = "appDownPro")]
        public int appDownPro { get; set; }

        [DataMember(Name = "upPercent")]
        public int upPercent { get; set; }

        [DataMember(Name = "Peace")]
        public long Peace { get; set; }

        [DataMember(Name = "errorCode")]
        public int errorCode { get; set; }

        [DataMember(Name = "Size")]
        public long Size { get; set; }
    }
}
