using System.Collections.Generic;
using Newtonsoft.Json;

namespace calbeTia
{
    public class ClsTradeRecord
    {
        public int 編號 { get; set; }
        public string? 模式 { get; set; }
        public int 子策略 { get; set; }
        public string? 時間 { get; set; }
        public string? OrderId { get; set; }

        public string? 動作 { get; set; }

        public int 口數 { get; set; }
        public string? 幣別 { get; set; }
        public string? 基礎貨幣 { get; set; }
        public decimal 數量 { get; set; }

        public decimal 價格 { get; set; }
        public decimal 成交價 { get; set; }
        [JsonIgnore] public decimal 部分成交量 { get; set; }
        public string? 成交方式 { get; set; }
        public string? 狀態 { get; set; }

        internal void AddInfo()
        {
            Global.AddInfo($"### [{Global.workStrategy?.模式 ?? ""}] {動作} {口數}({數量}) {幣別}{基礎貨幣}@{價格}");
        }

        internal object getDbObject()
        {
            string json = JsonConvert.SerializeObject(this);
            return JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
        }
    }
}
