using System.Collections.Generic;
using Google.Cloud.Firestore;
using Newtonsoft.Json;
using System.ComponentModel;

namespace calbeTia
{
    public class StgItemBase
    {
        [JsonIgnore]
        [ReadOnly(true)]
        public StgBase? xStg { get; set; }

        public bool 啟動 { get; set; }
        public int 編號 { get; set; }

        public int 部位 { get; set; } = 0;  // 0 空, >0 )
        public int 下單數 { get; set; } = 1;
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public enum狀態 狀態 { get; set; } = enum狀態.空手;
        public decimal 進場價 { get; set; } = 0;

        public string 啟動時間 { get; set; }
        public string 停止時間 { get; set; }

        public StgItemBase() {
            啟動 = true;
            編號 = 0;
            部位 = 0;
            下單數 = 1;
            狀態 = enum狀態.空手;
        }

        internal object getDbObject()
        {
            string json = JsonConvert.SerializeObject(this);
            return JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
        }

    }
}
