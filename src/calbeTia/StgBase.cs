using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Binance.API.Csharp.Client.Models.WebSocket;
using Google.Cloud.Firestore;
using Nito.AsyncEx;

namespace calbeTia
{
    public enum enum狀態 { 空手, 進場中, 持倉, 出場中 }

    public class StgBase
    {
        public string 策略 { get; set; }
        public string 交易貨幣 { get; set; }
        public string 模式 { get; set; }     // 做多, 做空
        public string 停利 { get; set; }     // "1%" or points
        public string 啟動時間 { get; set; }

        public List<StgItemBase> 子策略 { get; } = new List<StgItemBase>();
        public int 總口數 => 子策略.Sum(x => x.部位);

        // trade records by OrderId
        public ConcurrentDictionary<string, ClsTradeRecord> dictRecord = new ConcurrentDictionary<string, ClsTradeRecord>();
        // an order's update may come before its answer: it waits until the order's record is stored
        private readonly AsyncLock _orderLock = new AsyncLock();

        public static StgBase CreateStrategy(string name)
        {
            switch (name)
            {
                case "網格": return new Stg網格();
            }
            return null;
        }

        public void LoadDocument(DocumentSnapshot doc)
        {
            var stmap = doc.GetValue<Dictionary<string, object>>("stg");
            ClsUtil.LoadDocumentObject(this, stmap);
            子策略.Clear();
            if (stmap.GetValueOrDefault("子策略") is List<object> items)
            {
                foreach (Dictionary<string, object> map in items)
                {
                    StgItemBase item = new StgItemBase { xStg = this };
                    ClsUtil.LoadDocumentObject(item, map);
                    子策略.Add(item);
                }
            }
        }

        public void Start()
        {
            Global.AddInfo($"Strategy: {策略} {交易貨幣} {模式} 停利={停利}");
            foreach (var item in 子策略.Where(x => x.啟動))
                Global.AddInfo($"  子策略 {item.編號}: 進場價={item.進場價} 下單數={item.下單數} 部位={item.部位} {item.狀態}");
        }

        public void InitOrderCbQueue()
        {
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    OrderUpdatedMessage msg = await Global.queueOrderUpdate.TakeAsync();
                    try
                    {
                        await DoOrderUpdate(msg);
                    }
                    catch (Exception ex)
                    {
                        Global.AddInfo("DoOrderUpdate exception: " + ex.Message);
                    }
                }
            });
        }

        public void DoQuote(QuoteEntry qe)
        {
            ExecQuote(qe).Wait();
        }

        public async Task ExecQuote(QuoteEntry qe)
        {
            if (!Global.systemReady || !Global.agent.IsWorkSymbol(qe.symbol))
                return;

            await Global.monitor.SendQuote(qe);
            foreach (var item in 子策略.Where(x => x.啟動))
                await ExecItem(item, qe.price);
        }

        protected virtual Task ExecItem(StgItemBase item, decimal price)
        {
            return Task.CompletedTask;
        }

        protected async Task SendOrder(StgItemBase item, string bs, int lots, decimal price, enum狀態 狀態)
        {
            using var locked = await _orderLock.LockAsync();
            enum狀態 back = item.狀態;
            item.狀態 = 狀態;

            ClsOrder order = new ClsOrder();
            order.symbol = 交易貨幣 + Global.baseCoin;
            order.bs = bs;
            order.qty = lots * Global.unitSize;
            order.orderId = await Global.agent.DoMarketOrder(order);
            if (string.IsNullOrEmpty(order.orderId))
            {
                item.狀態 = back;
                return;
            }

            ClsTradeRecord rec = new ClsTradeRecord();
            rec.編號 = dictRecord.Count + 1;
            rec.模式 = 模式;
            rec.子策略 = item.編號;
            rec.時間 = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            rec.OrderId = order.orderId;
            rec.動作 = bs;
            rec.口數 = lots;
            rec.幣別 = 交易貨幣;
            rec.基礎貨幣 = Global.baseCoin;
            rec.數量 = order.qty;
            rec.價格 = price;
            rec.成交方式 = "MARKET";
            rec.狀態 = "NEW";
            dictRecord[rec.OrderId] = rec;
            Global.dictOrder[rec.OrderId] = order;
        }

        private async Task DoOrderUpdate(OrderUpdatedMessage msg)
        {
            using var locked = await _orderLock.LockAsync();
            if (!dictRecord.TryGetValue(msg.OrderId.ToString(), out ClsTradeRecord rec))
                return;

            rec.部分成交量 += msg.LastFilledQuantity;
            rec.狀態 = msg.Status;
            StgItemBase item = 子策略.First(x => x.編號 == rec.子策略);
            if (msg.Status is "CANCELED" or "REJECTED" or "EXPIRED")
                item.狀態 = (item.狀態 == enum狀態.進場中) ? enum狀態.空手 : enum狀態.持倉;
            if (msg.Status != "FILLED")
                return;

            rec.成交價 = msg.AveragePrice;
            if (item.狀態 == enum狀態.進場中)
            {
                item.狀態 = enum狀態.持倉;
                item.部位 = item.下單數;
            }
            else
            {
                item.狀態 = enum狀態.空手;
                item.部位 = 0;
            }
            rec.AddInfo();

            var data = new Dictionary<string, object> { [rec.OrderId] = rec.getDbObject() };
            await Global.firestore.StoreToDb(Global.firestore.db.Collection("TradeRecord").Document(Global.auth.workerId), data, 3);
            await StoreItems();
        }

        private async Task StoreStg(string field, object value)
        {
            var data = new Dictionary<string, object> { ["stg"] = new Dictionary<string, object> { [field] = value } };
            await Global.firestore.StoreToDb(Global.firestore.db.Collection("StgPool").Document(Global.auth.workerId), data, 3);
        }

        private async Task StoreItems()
        {
            await StoreStg("子策略", 子策略.Select(x => x.getDbObject()).ToList());
        }

        public async Task StoreTime()
        {
            await StoreStg("啟動時間", 啟動時間);
        }

        public async Task DoStopStrategy()
        {
            if (Global.agent.IsLogin)
                await Global.agent.DoCancelAllOrders(交易貨幣 + Global.baseCoin);
            await StoreItems();
        }
    }

    // 網格: each item enters at its 進場價 and exits at 進場價 ± 停利
    public class Stg網格 : StgBase
    {
        protected override async Task ExecItem(StgItemBase item, decimal price)
        {
            bool 做多 = (模式 == "做多");
            decimal 出場價 = item.進場價 + (做多 ? 1 : -1) * ClsUtil.PctOrPt(item.進場價, 停利);

            if (item.狀態 == enum狀態.空手 && (做多 ? price <= item.進場價 : price >= item.進場價))
                await SendOrder(item, 做多 ? "BUY" : "SELL", item.下單數, price, enum狀態.進場中);
            else if (item.狀態 == enum狀態.持倉 && (做多 ? price >= 出場價 : price <= 出場價))
                await SendOrder(item, 做多 ? "SELL" : "BUY", item.部位, price, enum狀態.出場中);
        }
    }
}
