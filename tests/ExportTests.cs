using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace CydeRex.Tests
{
    /// <summary>
    /// Runs the built program as its users do, against the stand-ins that stubs/start brings up and their
    /// seed: each run in a copy of the build output with its own ExportInstacart.dll.config.
    /// </summary>
    public class ExportTests
    {
        private static readonly string Build = AppContext.BaseDirectory.Replace("/tests/bin/", "/src/bin/");
        private static readonly string Runs = Path.Combine(Path.GetTempPath(), "ExportInstacart.Tests");
        private static readonly string Sale = $"{DateTime.Today.AddDays(-3):MM/dd/yyyy}|{DateTime.Today.AddDays(4):MM/dd/yyyy}";
        private const int MinusOne = 255; // -1, as Linux reports an exit code
        private const string Header = "StoreNmbr|Upc|Brand|Description|Size|Uom|TaxA|FoodStamp|ScaleItem|NormalPriceAmt|NormalPriceMult|Movement|Deposit|SubdeptNmbr|SubdeptName|DeptNmbr|DeptName|SaleUnit|SalePrice|SaleStartAt|SaleEndAt";

        static ExportTests()
        {
            // the runs of the last test run stay to be looked at until the next one
            if (Directory.Exists(Runs)) Directory.Delete(Runs, true);
        }

        private record Run(int ExitCode, string Log, string Dir)
        {
            public string[] Archived => Directory.Exists(Path.Combine(Dir, "archive"))
                ? Directory.GetFiles(Path.Combine(Dir, "archive"), "*", SearchOption.AllDirectories).Order().ToArray()
                : [];

            /// <summary>The lines of a store's archived file, fields joined by '|'.</summary>
            public string[] Lines(int store) =>
                File.ReadAllLines(Archived.Single(f => f.Contains($"Instacart_Price_{store:000000}_"))).Select(l => l.Replace('\t', '|')).ToArray();

            public string Row(int store, string upc) => Lines(store).Single(l => l.StartsWith($"{store}|{upc}|"));

            /// <summary>The last four digits of each exported UPC of store 1.</summary>
            public string Upcs => string.Join(" ", Lines(1).Skip(1).Select(l => l.Split('|')[1][^4..]).Order());
        }

        private static Run Start(params (string Key, string Value)[] settings)
        {
            var dir = Directory.CreateDirectory(Path.Combine(Runs, Guid.NewGuid().ToString("n"))).FullName;
            foreach (var file in Directory.GetFiles(Build)) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            var config = Path.Combine(dir, "ExportInstacart.dll.config");
            var xml = XDocument.Load(config);
            foreach (var (key, value) in settings)
                xml.Descendants("add").Single(e => (string)e.Attribute("key") == key).SetAttributeValue("value", value);
            xml.Save(config);
            var start = new ProcessStartInfo("dotnet", "ExportInstacart.dll") { WorkingDirectory = dir, RedirectStandardOutput = true };
            using var process = Process.Start(start);
            var log = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return new Run(process.ExitCode, log, dir);
        }

        private static string Setting(string key) =>
            XDocument.Load(Path.Combine(Build, "ExportInstacart.dll.config")).Descendants("add").Single(e => (string)e.Attribute("key") == key).Attribute("value").Value;

        /// <summary>
        /// The export job with App.config's settings: the rows of each store that the lookup finds (HQ
        /// skipped), prices raised by 10.5% and rounded to 5 and 9, sale prices, sale unit lb for a scale
        /// and a random-weight item, the deposit, the brand cut at '/', '|' out of a description, a price
        /// multiple of 0 as 1; archived, uploaded to the server that FtpHostKey pins and gone from ExportDir.
        /// </summary>
        [Fact]
        public void ExportsArchivesAndUploadsEachStore()
        {
            var run = Start();

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("DBG]     9 items exported for store 1", run.Log);
            Assert.Equal(2, run.Archived.Length);
            Assert.Empty(Directory.GetFiles(Path.Combine(run.Dir, "export")));
            var uploads = Path.Combine("/home", Setting("FtpUser"), Setting("FtpDir"));
            foreach (var file in run.Archived)
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(uploads, Path.GetFileName(file))));
            Assert.All(run.Archived, file => Assert.StartsWith(Header.Replace('|', '\t') + "\n", File.ReadAllText(file)));
            Assert.Equal(new[]
            {
                "1|0000000001001|Sun|Apple Juice|64.000|OZ|1|0|0|2.25|1|5.00|0.05|10|Dry Goods|1|Grocery|each|||",
                "1|0000000001002|Acme|Corn Flakes|12.000|OZ|0|1|0|5.55|3|4.00|0.00|10|Dry Goods|1|Grocery|each|||",
                "1|0000000002001|Fresh Farms|Bananas|1.000|LB|0|1|1|4.45|1|7.00|0.00|20|Produce|2|Fresh|lb|||",
                "1|0000000003001|Acme|Long Grain Rice|32.000|OZ|0|1|0|4.45|1|1.00|0.00|10|Dry Goods|1|Grocery|each|2.790|" + Sale,
                "1|0000000003002|Acme|Pasta|16.000|OZ|0|1|0|1.15|1|1.00|0.00|10|Dry Goods|1|Grocery|each|||",
                "1|0000000003003|Acme|Coffee|12.000|OZ|0|1|0|5.55|1|1.00|0.00|10|Dry Goods|1|Grocery|each|3.350|" + Sale,
                "1|0000000004002|Acme|Pumpkin Pie|24.000|OZ|0|1|0|1.15|1|1.00|0.00|10|Dry Goods|1|Grocery|each|||",
                "1|0000000005002|Acme|Salt|26.000|OZ|0|1|0|1.69|1|0.00|0.00|10|Dry Goods|1|Grocery|each|||",
                "1|0020001000000|Fresh Farms|Ground Beef|1.000|LB|0|1|0|5.55|1|3.00|0.00|21|Meat|2|Fresh|lb|||",
            }, run.Lines(1).Skip(1).OrderBy(l => l, StringComparer.Ordinal));
            Assert.Equal(new[]
            {
                "2|0000000001001|Sun|Apple Juice|64.000|OZ|1|0|0|2.79|1|9.00|0.00|10|Dry Goods|1|Grocery|each|||",
                "2|0000000001002|Acme|Corn Flakes|12.000|OZ|0|1|0|6.65|3|1.00|0.00|10|Dry Goods|1|Grocery|each|||",
            }, run.Lines(2).Skip(1).OrderBy(l => l, StringComparer.Ordinal));
        }

        /// <summary>
        /// The increase and the rounding each alone, neither, and the rounding that ExportSalePricing
        /// turns on; a sale price only with ExportSalePricing Y.
        /// </summary>
        [Theory]
        [InlineData("10.5", "N", "N", "2.21", "")]
        [InlineData("", "Y", "N", "2.05", "")]
        [InlineData("", "N", "N", "2.00", "")]
        [InlineData("", "N", "Y", "2.05", "2.550")]
        public void PricesFollowIncreaseRoundingAndSaleSettings(string percent, string round, string sale, string price, string salePrice)
        {
            var run = Start(("PercentIncreasePercent", percent), ("RoundPricesTo5sAnd9s", round), ("ExportSalePricing", sale));

            Assert.Equal(price, run.Row(1, "0000000001001").Split('|')[9]);
            Assert.Equal(salePrice, run.Row(1, "0000000003001").Split('|')[18]);
        }

        [Theory]
        [InlineData("ExcludeDepartments", " '20', ,21 ", "1001 1002 3001 3002 3003 4002 4003 5002")]
        [InlineData("ExcludeDepartments", "'', ", "0000 1001 1002 2001 3001 3002 3003 4002 4003 5002")]
        [InlineData("ExcludeDiscontinued", "N", "0000 1001 1002 2001 3001 3002 3003 4001 4002 5002")]
        [InlineData("SeasonalGroupType", "HOLIDAY", "0000 1001 1002 2001 3001 3002 3003 5002")]
        [InlineData("MovementDays", "-90", "0000 1001 1002 2001 3001 3002 3003 4002 5002")]
        [InlineData("MovementDays", "", "0000 1001 1002 2001 3001 3002 3003 4002 5001 5002")]
        public void SettingsSelectTheItems(string key, string value, string upcs)
        {
            var run = Start((key, value));

            Assert.Equal(0, run.ExitCode);
            Assert.Equal(upcs, run.Upcs);
        }

        [Fact]
        public void StoresSettingReplacesTheLookup()
        {
            var run = Start(("Stores", "2, ,"));

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Instacart_Price_000002_", Assert.Single(run.Archived));
        }

        /// <summary>The run ends with -1; an error after the first file was archived leaves that copy.</summary>
        [Theory]
        [InlineData("StoreType", "Headquarters", 0, "only works for")]
        [InlineData("Stores", "1,x", 0, "FTL]")]
        [InlineData("FtpHost", "", 1, "'FtpHost' not set")]
        [InlineData("FtpHostKey", "SHA256:AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA", 1, "FTL]")]
        [InlineData("FtpHostKey", "", 1, "'FtpHostKey' not set")]
        public void GuardsAndErrorsExitWithMinusOne(string key, string value, int archived, string logged)
        {
            var run = Start((key, value));

            Assert.Equal(MinusOne, run.ExitCode);
            Assert.Equal(archived, run.Archived.Length);
            Assert.Contains(logged, run.Log);
        }

        [Fact]
        public void SecondCopyExitsWhileTheFirstHoldsTheMutex()
        {
            using var mutex = new Mutex(true, "ExportInstacart");
            var run = Start();
            mutex.ReleaseMutex();

            Assert.Equal(MinusOne, run.ExitCode);
            Assert.False(Directory.Exists(Path.Combine(run.Dir, "export")));
        }
    }
}
