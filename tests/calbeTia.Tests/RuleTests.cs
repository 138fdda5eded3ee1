using System.Globalization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace calbeTia.Tests
{
    public class RuleTests
    {
        [Fact]
        public async Task LoadWorkerData_reads_setting_account_and_strategy()
        {
            string keepData = Environment.GetEnvironmentVariable("FIRESTORE_DATA");
            StgBase keepStg = Global.workStrategy;
            try
            {
                Environment.SetEnvironmentVariable("FIRESTORE_DATA", TestData.Make());
                ClsFirestore fs = new ClsFirestore();
                fs.Initialize();
                await fs.LoadWorkerData("1");

                Assert.Equal(0.001M, Global.setting.unitSize.BTC);
                Assert.Equal(10, Global.setting.leverage);
                Assert.Equal(TestData.Key, Global.account.APIKey);
                StgBase stg = Global.workStrategy;
                Assert.IsType<Stg網格>(stg);
                Assert.Equal(("BTC", "做多", "1%"), (stg.交易貨幣, stg.模式, stg.停利));
                Assert.Equal(new[] { 30000M, 29000M, 28000M }, stg.子策略.Select(x => x.進場價));
                Assert.Equal(new[] { enum狀態.空手, enum狀態.持倉, enum狀態.空手 }, stg.子策略.Select(x => x.狀態));
                Assert.False(stg.子策略[2].啟動);
                Assert.All(stg.子策略, x => Assert.Same(stg, x.xStg));
                Assert.Equal(2, stg.總口數);
            }
            finally
            {
                Environment.SetEnvironmentVariable("FIRESTORE_DATA", keepData);
                Global.workStrategy = keepStg;
            }
        }

        [Fact]
        public void CreateStrategy_of_an_unknown_name_is_null()
        {
            Assert.IsType<Stg網格>(StgBase.CreateStrategy("網格"));
            Assert.Null(StgBase.CreateStrategy("趨勢"));
        }

        [Fact]
        public void PctOrPt_takes_percent_or_points()
        {
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");   // the settings' numbers keep their decimal point
            Assert.Equal(150M, ClsUtil.PctOrPt(30000M, "0.5%"));
            Assert.Equal(250.5M, ClsUtil.PctOrPt(30000M, "250.5"));
        }
    }
}
