/*
 * Builds one tab-separated price file per store from the application and data-warehouse databases,
 * then archives a copy and uploads it with WinSCP. Main reads the app settings into static fields
 * (price increase, 5/9 rounding, excluded departments, sale export) and the two connection
 * strings; these must be set before DoWork runs, because Adjust, Round and ExportPrice read them.
 * DoWork opens one connection and picks the store list, and Export then calls ExportPrice,
 * CopyToArchive and Upload in that order for each store. Any exception reaches Main, which passes
 * it to ExitFatal and returns -1; a finished run returns 0.
 */
using Dapper;
using CydeRex.Biz;
using CydeRex.Biz.Poco;
using CydeRex.Settings;
using Serilog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using WinSCP;

namespace CydeRex
{
    class Program
    {
        /// <summary>
        /// Returns -1 if the mutex is not acquired, if the licensed store type is Headquarters, or
        /// if any later step throws; otherwise returns DoWork's 0.
        /// </summary>
        private static int Main(string[] args)
        {
            using (var ca = new ConsoleApp(args, false))
            {
                try
                {
                    // Stops before any setting is read when the mutex cannot be acquired.
                    if (!ca.AcquireMutex()) return -1;
                    if (Licensing.StoreType == StoreType.Headquarters)
                    {
                        Log.Warning("ExportInstacart only works for InstallType 'SS' or 'HQ'");
                        return -1;
                    }

                    // configure
                    var file = ca.Assembly.ManifestModule.Name + ".config";
                    // decimal.Parse uses the current culture and throws on text it cannot read,
                    // which ends in the catch below as a fatal exit.
                    var pct = ConfigurationManager.AppSettings["PercentIncreasePercent"];
                    if (!string.IsNullOrWhiteSpace(pct))
                    {
                        _priceIncreasePercent = decimal.Parse(pct);
                        Log.Debug($"prices will be increased by {_priceIncreasePercent:g0}%");
                        _priceIncreasePercent *= 0.01m; // reset to 10.5% to 0.105%
                    }
                    else Log.Debug($"'PercentIncreasePercent' not set in {file}, prices will not be increased");
                    var round = ConfigurationManager.AppSettings["RoundPricesTo5sAnd9s"];
                    // Only Y, in any case, turns rounding on here, but ExportSalePricing=Y below
                    // can still turn it on.
                    if (!string.IsNullOrWhiteSpace(round) && (round.ToUpper() == "Y"))
                    {
                        Log.Debug("prices will be rounded up to end in 5 or 9");
                        _round = true;
                    }
                    else Log.Debug($"'RoundPricesTo5sAnd9s' not set in {file}, prices will not be rounded");
                    var excludeDepartments = ConfigurationManager.AppSettings["ExcludeDepartments"];
                    if (!string.IsNullOrWhiteSpace(excludeDepartments))
                    {
                        // Kept as the raw comma-separated text; ExportPrice splits it and adds the
                        // department filter only when it is non-blank.
                        _excludeDepartments = excludeDepartments;
                        Log.Debug("excluding departments {0}", _excludeDepartments);
                    }
                    else Log.Debug($"'ExcludeDepartments' not set in {file}");

                    // Only Y, in any case, enables sale columns; N or any other text is logged and
                    // leaves them blank.
                    var exportSale = ConfigurationManager.AppSettings["ExportSalePricing"];
                    if (!string.IsNullOrWhiteSpace(exportSale))
                    {
                        if (exportSale.ToUpper() == "Y")
                        {
                            _exportSalePricing = true;
                            Log.Debug($"Sales prices will be exported");
                            _round = true; // need to make sure that sale always lower than regular
                        }
                        else
                        {
                            Log.Debug($"'ExportSalePricing' set to '{exportSale}' in {file}, sale prices will not be exported " +
                                "(valid options are Y and N)");
                        }
                    }
                    else
                    {
                        Log.Debug($"'ExportSalePricing' not set in {file}, sale prices will not be exported");
                    }

                    // get config
                    _appDb = new SqlConnectionStringBuilder
                    {
                        PersistSecurityInfo = true,
                        ConnectionString = WELVANIX.Data.DataController.ConnectionProfile
                            .Connections[WELVANIX.Data.DataController.DefaultConnection.Name].ConnectString
                    };
                    // Only this connection's catalog name is used, as the prefix for warehouse
                    // tables in ExportPrice; the app connection supplies both the live connection
                    // and the app table prefix.
                    _dwDb = new SqlConnectionStringBuilder
                    {
                        PersistSecurityInfo = true,
                        ConnectionString = WELVANIX.Data.DataController.ConnectionProfile.Connections["Dw"].ConnectString
                    };

                    // run
                    return DoWork(ca);
                }
                catch (Exception e)
                {
                    // Receives every exception from configuration, queries, file work and upload,
                    // so a failure at any store ends the whole run.
                    ca.ExitFatal(e);
                    return -1;
                }
            }
        }

        /// <summary>
        /// Filled once by Main and read by the export methods; the defaults mean no increase, no
        /// rounding, no department filter and no sale columns.
        /// </summary>
        private static SqlConnectionStringBuilder _appDb = null;
        private static SqlConnectionStringBuilder _dwDb = null;
        private static decimal _priceIncreasePercent = 0m;
        private static string _excludeDepartments = "";
        private static bool _round = false;
        private static bool _exportSalePricing = false;

        /// <summary>
        /// Applies the percent increase per unit, scales back to the multi-price total and then
        /// applies Round. With 5.00 for 2 and 0.105: unit 2.50, increase 0.26 (0.2625 rounded),
        /// unit 2.76, total 5.52, and 5.55 when rounding is on.
        /// </summary>
        private static decimal Adjust(decimal priceAmt, decimal priceMult)
        {
            // The unit is rounded before scaling, so even with no increase 1.00 for 3 gives a unit
            // of 0.33 and a total of 0.99.
            var unit = Math.Round(priceAmt / priceMult, 2);
            var increase = Math.Round(unit * _priceIncreasePercent, 2);
            var unitAfter = unit + increase;
            var after = Math.Round(unitAfter * priceMult, 2);
            return Round(after);
        }

        /// <summary>
        /// Copies a finished export into ArchiveDir, under a four-digit year folder and then a
        /// month folder, creating each level when it is absent.
        /// </summary>
        private static void CopyToArchive(string file)
        {
            var destDir = ConfigurationManager.AppSettings["ArchiveDir"];
            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
                Log.Debug("  created {0}", destDir);
            }

            var now = DateTime.Today;
            var yearDir = string.Format("{0:0000}", now.Year);
            destDir = Path.Combine(destDir, yearDir);
            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
                Log.Debug("  created {0}", destDir);
            }

            // The month folder name is the two-digit month, a hyphen, and the abbreviated month
            // name of the current culture.
            var monthDir = string.Format("{0:MM}-{0:MMM}", now);
            destDir = Path.Combine(destDir, monthDir);
            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
                Log.Debug("  created {0}", destDir);
            }
            var fi = new FileInfo(file);
            var dest = Path.Combine(destDir, fi.Name);
            // Copied without overwrite, so this throws if the month folder already holds a file
            // with the same name.
            File.Copy(fi.FullName, dest);
            Log.Debug("  copied {0} -> {1}", fi.FullName, dest);
        }

        /// <summary>
        /// The one app-database connection stays open for every store's queries and is closed when
        /// the using block ends.
        /// </summary>
        private static int DoWork(ConsoleApp ca)
        {
            using (var cn = new SqlConnection(_appDb.ConnectionString))
            {
                cn.Open();
                var enabled = GetStoreIds(cn);
                Export(enabled, cn, ca);
            }
            return 0;
        }

        /// <summary>
        /// Exports the stores in list order. Each store's file is written, archived and uploaded
        /// before the next store starts.
        /// </summary>
        private static void Export(List<int> storeIds, SqlConnection cn, ConsoleApp ca)
        {
            var exportDir = ConfigurationManager.AppSettings["ExportDir"];
            if (!Directory.Exists(exportDir))
            {
                Directory.CreateDirectory(exportDir);
                Log.Debug("created {0}", exportDir);
            }

            var i = 0;
            // One timestamp taken before the loop, so every file from a run carries the same
            // suffix and only the zero-padded store id differs.
            var timestamp = string.Format("{0:yyyy-MM-dd_HHmmss}", DateTime.Now);
            foreach (var storeId in storeIds)
            {
                i++;
                var outputFileName = GetOutputFilePath(exportDir, string.Format("Instacart_Price_{0:000000}", storeId), timestamp);

                Log.Debug("  exporting store {0} ({1}/{2}), to {3}", storeId, i, storeIds.Count, outputFileName);
                // Archiving must come before Upload, because the upload removes the local file
                // once it has been transferred.
                ExportPrice(storeId, outputFileName, cn);
                CopyToArchive(outputFileName);
                Upload(outputFileName, ca);
            }
        }

        /// <summary>
        /// Holds the lowest active batch price for a UPC. Dapper fills it by column name, ignoring
        /// case, so the properties must match the aliases of the batch query.
        /// </summary>
        private class LowBatchPrice
        {
            public int BatchId { get; set; }
            public string Description { get; set; }
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
            public string Upc { get; set; }
            public string BatchPriceMethod { get; set; }
            public int PriceMult { get; set; }
            public decimal PriceAmt { get; set; }
            public string MixMatchCode { get; set; }
            public string CoupUpc { get; set; }
            public string CoupPm { get; set; }
            public decimal SalePrice { get; set; }
            public decimal UnitPrice { get; set; }
            public int Rank { get; set; }
        }

        /// <summary>
        /// Runs the batch query for sale prices and the item query for regular prices, then appends
        /// one line per item to path; the sale columns come from the batch rows matched by UPC.
        /// </summary>
        private static void ExportPrice(int storeId, string path, SqlConnection cn)
        {
            // Keeps batch lines active today with method A or B, subtracts a matching store
            // coupon's normal price, treats a deal quantity of 0 as 1, and ranks unit prices per
            // UPC; a tie at rank 1 keeps several rows for one UPC.
            var sqlLowBatchPrice = @"declare @today as date = getdate()

;with cte as (
	select
		pbh.BatchId
		,REPLACE(pbh.Description, '|', '~') AS Description
		,LEFT(CONVERT(VARCHAR(100), pbh.StartDate, 120), 10) AS StartDate
		,LEFT(CONVERT(VARCHAR(100), pbh.EndDate, 120), 10) AS EndDate
		,pbd.UPC
		,pbd.BatchPriceMethod
		,CASE
			WHEN pbd.BatchDealQty = 0 THEN 1
			ELSE pbd.BatchDealQty
		END AS PriceMult
		,CASE
			WHEN ppcoup.Price IS NOT NULL THEN pbd.BatchSpecialPrice - ppcoup.Price
			ELSE pbd.BatchSpecialPrice
		END AS PriceAmt
		,CASE
			WHEN ISNULL(pbd.BatchMultiPriceGroup,0) = 0 THEN '         '
			ELSE CAST(pbd.BatchMultiPriceGroup AS VARCHAR(10))
		END AS MixMatchCode
		,ppcoup.UPC as CoupUpc
		,ppCoup.PriceMethod as CoupPm
	from
		ProductBatchHeader pbh
	inner join ProductBatchDetail pbd on
		pbd.BatchId = pbh.BatchId
	left outer join ProductPrice ppcoup ON
		ppcoup.UPC = pbd.CouponUPC
		AND ppcoup.StoreId = {{storeId}}
		AND ppcoup.PriceType = 'N'	
	where
		pbh.StartDate <= @today
		and pbh.EndDate >= @today
		and pbd.BatchPriceMethod IN ('A', 'B')
		and (ppcoup.PriceMethod IS NULL OR ppcoup.PriceMethod IN ('A'))
		and (ppcoup.DealQty IS NULL OR RIGHT(CAST(ppcoup.DealQty AS VARCHAR(2)),1) = '1')
)
,cte2 as (
	select
		cte.*
		,cast(PriceAmt / PriceMult as decimal(18,3)) as UnitPrice
	from
		cte
)
,cte3 as (
	select
		cte2.*
		,RANK() OVER (PARTITION BY Upc ORDER BY UnitPrice ASC) AS Rank  
	from
		cte2
)
select 
	* 
from 
	cte3 
where 
	Rank = 1
order by
	Upc
";
            // The store id is used only in the coupon join, so the batch lines themselves are not
            // limited to the store.
            sqlLowBatchPrice = sqlLowBatchPrice.Replace("{{storeId}}", string.Format("{0:g0}", storeId));

            // A timeout of 0 means no limit; Dapper buffers the result, so it can be scanned again
            // for every item row below.
            var batchPrices = cn.Query<LowBatchPrice>(sqlLowBatchPrice, commandTimeout: 0);

            // Picks the store's A or B normal prices for items that are POS-valid at the store and
            // have a positive TaxF. It adds the brand name cut at the first slash, movement from
            // the warehouse, and a deposit from a store price on a UPC of 9999 or less, matched by
            // its last four digits to UserData2. Status 2 items need an active seasonal tag, and
            // any item needs movement or TaxF 2.
            var sql = @"declare @days int = @movementDays
declare @today DATE = getdate()
declare @minDateKey int = {{dwdb}}.dbo.fn_DateToDateKey(dateadd(dd, @days, @today))

;with cteMovement as (
	select
		dsf.store_key
		,p.Upc
		,sum(dsf.sales_quantity) as tot_sales_quantity
	from
		{{dwdb}}..daily_sales_fact dsf
	inner join {{dwdb}}..product_dim p on
		p.product_key = dsf.product_key
	where
		dsf.trans_date_key >= @minDateKey
	group by
		dsf.store_key
		,p.upc
)
,cteSeasonalGroups as (
	select
		Upc
		,COUNT(t.TagId) as ActiveSeasonalGroupCount
	from 
		{{appdb}}..ProductTag pt 
	inner join {{appdb}}..Tag t on
		t.TagId = pt.TagId
		and t.IsActive = 1
	where
		t.TagGroup = @seasonalGroupType
	group by
		pt.Upc
)
,cteBrand as (
			select
				BrandId
				,case
					when charindex('/', BrandName) = 0 then BrandName
					else left(BrandName, charindex('/', BrandName) - 1) 
				end as BrandName
			from
				{{appdb}}..Brand b
)
,cteDeposit as (
	select 
		cast(right(p.upc,4) as smallint) as UserData2
		,ppdep.Price as DepositAmt
	from
		Product p
	inner join ProductPrice ppdep on
		p.upc = ppdep.UPC
		and ppdep.PriceType = 'N'
		and ppdep.StoreId = {{storeId}}
	where
		p.ProductType = '1'
		and cast(p.Upc as bigint) <= 9999
)
select
	sc.StoreId
	,p.Upc
	,b.BrandName
	,RTRIM(LTRIM(REPLACE(p.BrandItemDescription, '|', ' '))) as ItemDescr
	,p.ProductSize as SizeMsr
	,p.ProductUom as UomCd
	,case when ps.TaxA = 1 then 1 else 0 end as TaxAFlg
	,case when ps.FoodStamp = 1 then 1 else 0 end as FoodStampFlg
	,case when reg.WeightPriceRequired = 1 then 1 else 0 end as ScaleItemFlg

	-- base price
	,CAST(ppn.Price AS DECIMAL(18,2)) as BasePriceAmt
	,ppn.DealQty as BasePriceMult

	-- movement
	,ISNULL(cteMovement.tot_sales_quantity, 0) as Movement

	-- deposit
	,ISNULL(cteDeposit.DepositAmt, 0.00) as DepositAmt

	-- departments
	,p.DepartmentId as DeptId
	,d.DepartmentName
	,md.MajorDepartmentId
	,md.MajorDepartmentName

	-- not exported, but use to output 'lb' or 'each'
	,reg.WeightPriceRequired

from
	{{appdb}}..Product p
cross join 
	{{appdb}}..StoreConfig sc
inner join cteBrand b on
	b.BrandId = p.BrandId
inner join {{appdb}}..ProductPrice ppn ON
	ppn.StoreId = sc.StoreId
	and ppn.Upc = p.Upc
	and ppn.PriceType = 'N'
	and ppn.PriceMethod in ('A', 'B')
inner join {{appdb}}..ProductStore ps on
	ps.Upc = p.Upc
	and ps.StoreId = sc.StoreId
	and ps.POSValid = 1
	and ps.TaxF > 0
inner join {{appdb}}..Register4680 reg on
	reg.StoreID = sc.StoreId
	and reg.UPC = p.Upc
inner join {{appdb}}..Department d on
	d.DepartmentId = p.DepartmentId
inner join {{appdb}}..MajorDepartment md on
	md.MajorDepartmentId = d.MajorDepartmentId
left outer join cteMovement on
	cteMovement.store_key = sc.StoreId
	and cteMovement.upc = p.Upc
left outer join cteSeasonalGroups on
	cteSeasonalGroups.UPC = p.Upc
left outer join cteDeposit on
	cteDeposit.UserData2 = reg.UserData2
where
	(p.ProductStatus <> '2' OR (p.ProductStatus = '2' AND cteSeasonalGroups.ActiveSeasonalGroupCount > 0))
	and (p.ProductStatus <> '3' OR (p.ProductStatus = '3' AND 'N' = @excludeDisco))
	and (isnull(cteMovement.tot_sales_quantity,0) > 0 or ps.TaxF = 2)
	and sc.StoreId = {{storeId}}";

            // Tables with these prefixes are read across databases; the unprefixed tables in
            // cteDeposit resolve in the connection's own database.
            sql = sql.Replace("{{appdb}}", _appDb.InitialCatalog);
            sql = sql.Replace("{{dwdb}}", _dwDb.InitialCatalog);
            sql = sql.Replace("{{storeId}}", string.Format("{0:g0}", storeId));
            var parameters = new DynamicParameters();
            // Passed as text such as -365; the SQL assigns it to an int, and dateadd counts that
            // many days back from today to start the movement window.
            parameters.Add("movementDays", GetMovementDays());

            var seasonalGroupType = ConfigurationManager.AppSettings["SeasonalGroupType"];
            parameters.Add("seasonalGroupType", seasonalGroupType ?? "");
            var excludeDiscontinued = ConfigurationManager.AppSettings["ExcludeDiscontinued"];
            // Status 3 items are kept only when this is exactly N; an unset value becomes an empty
            // string, which leaves them out.
            parameters.Add("excludeDisco", excludeDiscontinued ?? "");

            // Appended after the final where condition, so the query must keep ending with its
            // where clause.
            if (!string.IsNullOrWhiteSpace(_excludeDepartments))
            {
                sql += "\r\n\tand p.DepartmentId not in @excludeDepartments";
                // Dapper expands the array into an IN list. For example, '10', 20 becomes 10 and
                // 20 after trimming spaces and single quotes, and empty entries are dropped.
                parameters.Add("excludeDepartments", _excludeDepartments.Split(',')
                    .Select(dept => dept.Trim(' ', '\''))
                    .Where(dept => dept.Length > 0)
                    .ToArray());
            }

            // The file is opened for append, so the header is written only when it does not yet
            // exist.
            var newFile = !File.Exists(path);
            using (var sw = new StreamWriter(path, true))
            {
                // Header of 21 columns: 18 from the item query and the computed SaleUnit,
                // SalePrice, SaleStartAt and SaleEndAt, with the query's department in the Subdept
                // columns.
                if (newFile) sw.WriteLine("StoreNmbr{0}Upc{0}Brand{0}Description{0}Size{0}Uom{0}TaxA{0}FoodStamp{0}ScaleItem{0}NormalPriceAmt{0}NormalPriceMult{0}Movement{0}Deposit{0}SubdeptNmbr{0}SubdeptName{0}DeptNmbr{0}DeptName{0}SaleUnit{0}SalePrice{0}SaleStartAt{0}SaleEndAt", '\t');

                var rows = cn.Query(sql, parameters, commandTimeout: 0);
                var exported = 0;
                foreach (var row in rows)
                {
                    // Values are read by position, with c counting the columns used, so the
                    // SELECT's column order must stay in line with the writes below.
                    var dict = row as IDictionary<string, object>;
                    var c = 0;

                    // StoreNmbr, Upc, Brand, Description
                    sw.Write($"{dict.ElementAt(c++).Value:f0}{'\t'}");
                    // Kept as text for the sale-unit test and the batch lookup, which compares it
                    // with Upc exactly.
                    var upc = $"{dict.ElementAt(c++).Value}";
                    sw.Write($"{upc}{'\t'}");
                    sw.Write($"{dict.ElementAt(c++).Value}{'\t'}");
                    sw.Write($"{dict.ElementAt(c++).Value}{'\t'}");

                    // Size, Uom
                    sw.Write($"{dict.ElementAt(c++).Value:f3}{'\t'}");
                    var uom = $"{dict.ElementAt(c++).Value}";
                    sw.Write($"{uom}{'\t'}");

                    // TaxA, FoodStamp, ScaleItem
                    sw.Write($"{dict.ElementAt(c++).Value:f0}{'\t'}");
                    sw.Write($"{dict.ElementAt(c++).Value:f0}{'\t'}");
                    sw.Write($"{dict.ElementAt(c++).Value:f0}{'\t'}");

                    // NormalPriceAmt, NormalPriceMult
                    var priceAmt = Convert.ToDecimal(dict.ElementAt(c++).Value);
                    var priceMult = Convert.ToDecimal(dict.ElementAt(c++).Value);
                    // A multiplier of 0 would divide by zero in Adjust and below, so it is treated
                    // as a single unit.
                    if (priceMult == 0m)
                    {
                        priceMult = 1m;
                        Log.Warning("{0} price mult is zero, overriding with 1", upc);
                    }
                    // The written NormalPriceAmt is the adjusted total for priceMult units.
                    // unitPrice keeps three decimals, so 5.55 for 2 gives 2.775 for the sale
                    // comparison.
                    var postIncrease = Adjust(priceAmt, priceMult);
                    var unitPrice = Math.Round(postIncrease / priceMult, 3);
                    sw.Write($"{postIncrease:f2}{'\t'}");
                    sw.Write($"{priceMult:f0}{'\t'}");

                    // Movement, Deposit
                    sw.Write($"{dict.ElementAt(c++).Value:f2}{'\t'}");
                    sw.Write($"{dict.ElementAt(c++).Value:f2}{'\t'}");

                    // SubdeptNmbr, SubdeptName, DeptNmbr, DeptName
                    sw.Write($"{dict.ElementAt(c++).Value:f0}{'\t'}");
                    sw.Write($"{dict.ElementAt(c++).Value}{'\t'}");
                    // The major department's id and name fill the DeptNmbr and DeptName columns.
                    sw.Write($"{dict.ElementAt(c++).Value:f0}{'\t'}");
                    sw.Write($"{dict.ElementAt(c++).Value}{'\t'}");

                    // SaleUnit
                    var saleUom = "each";
                    // The last query column is never written itself; it only picks lb or each.
                    var weightPriceRequired = Convert.ToBoolean(dict.ElementAt(c++).Value);
                    // Without that flag, a UPC that starts 002, ends 00000 and has unit LB, in any
                    // case, is still sold by the pound.
                    if (weightPriceRequired) saleUom = "lb";
                    else if (upc.StartsWith("002") && upc.EndsWith("00000") && uom.ToUpper() == "LB") saleUom = "lb";
                    sw.Write($"{saleUom}{'\t'}");

                    // SalePrice, SaleStartAt, SaleEndAt
                    if (_exportSalePricing)
                    {
                        // SalePrice
                        var lowBatchPrice = batchPrices.Where(lp => lp.Upc == upc).FirstOrDefault();
                        var salePrice = 0m;
                        // The batch unit price is adjusted as one unit, so the same increase and
                        // rounding as the regular price apply to it.
                        if (lowBatchPrice != null && lowBatchPrice.PriceAmt > 0)
                            salePrice = Adjust(lowBatchPrice.UnitPrice, 1);

                        // A sale is written only when it is below the regular unit price. For
                        // example, a batch unit of 2.50 with 0.105 becomes 2.79 after rounding,
                        // which is not below 2.775, so the columns stay blank.
                        if (salePrice > 0m && salePrice < unitPrice)
                        {
                            sw.Write($"{salePrice:f3}{'\t'}");
                            // The slash in this format is the current culture's date separator.
                            sw.Write($"{lowBatchPrice.StartDate:MM/dd/yyyy}{'\t'}");
                            sw.Write($"{lowBatchPrice.EndDate:MM/dd/yyyy}");
                        }
                        else
                        {
                            // Two tabs leave the three sale fields empty, so every row has the
                            // same column count.
                            sw.Write("{0}{0}", '\t');
                        }
                    }
                    else
                    {
                        sw.Write("{0}{0}", '\t');
                    }

                    // Rows end with CRLF written explicitly, while the header uses WriteLine and
                    // the platform newline.
                    sw.Write("\r\n");
                    exported++;
                }
                Log.Debug("    {0:n0} items exported for store {1}", exported, storeId);
            }
        }

        /// <summary>
        /// Returns a negative day count as text for the query. Unset gives -365, 90 gives -90, and
        /// -90 first becomes --90 and is then reduced back to -90.
        /// </summary>
        private static string GetMovementDays()
        {
            var movementDays = "-365";
            if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["MovementDays"]))
                movementDays = "-" + ConfigurationManager.AppSettings["MovementDays"];
            movementDays = movementDays.Replace("--", "-"); // in case movement days is already negative
            return movementDays;
        }

        /// <summary>
        /// For example, a store of 42 gives a file named Instacart_Price_000042 followed by the run
        /// timestamp and .txt in dir.
        /// </summary>
        private static string GetOutputFilePath(string dir, string name, string timestamp)
        {
            var fileName = $"{name}_{timestamp}.txt";
            return Path.Combine(dir, fileName);
        }

        /// <summary>
        /// A non-blank Stores setting is used as given, in its own order. Otherwise every
        /// StoreConfig row whose SoftwareVersion is not HQ is used, ordered by StoreId.
        /// </summary>
        private static List<int> GetStoreIds(SqlConnection cn)
        {
            var stores = new List<int>();

            // explicit list overrides all
            if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["Stores"]))
            {
                var storeIds = ConfigurationManager.AppSettings["Stores"].Split(',');
                foreach (var storeId in storeIds)
                {
                    if (string.IsNullOrWhiteSpace(storeId)) continue;
                    // Blank entries are skipped, and surrounding spaces are accepted. Text that is
                    // not a number throws, and duplicates are not removed, so such a store is
                    // processed again under the same file name.
                    stores.Add(Convert.ToInt32(storeId));
                }
            }
            else
            {
                var enabled = cn.Query<StoreConfigPoco>("SELECT * FROM StoreConfig WHERE SoftwareVersion<>'HQ' ORDER BY StoreId").ToList();
                foreach (var store in enabled) stores.Add(store.StoreId);
            }
            return stores;
        }

        /// <summary>
        /// When rounding is on, replaces the last cent digit so that prices move up within their
        /// dime: 0–4 becomes 5 and 6–8 becomes 9, while 5 and 9 stay. For example, 5.52 gives 5.55,
        /// 5.57 gives 5.59 and 5.50 gives 5.55.
        /// </summary>
        private static decimal Round(decimal priceAmt)
        {
            if (!_round) return priceAmt;

            // The n2 format may add group separators, such as 1,234.52; decimal.Parse in the same
            // culture reads them back, and only the final digit is changed.
            var priceAmtStr = string.Format("{0:n2}", priceAmt);
            var ending = Convert.ToInt32(priceAmtStr.Substring(priceAmtStr.Length - 1, 1));
            var round = 0;
            if (ending >= 0 && ending <= 4) round = 5;
            else if (ending >= 6 && ending <= 8) round = 9;
            var rounded = priceAmt;
            if (round > 0) rounded = decimal.Parse(string.Format("{0}{1}", priceAmtStr.Substring(0, priceAmtStr.Length - 1), round));
            return rounded;
        }

        /// <summary>
        /// Checks the connection settings, opens a new session for each file and uploads the file
        /// to FtpDir under its local name.
        /// </summary>
        private static void Upload(string priceFilePath, ConsoleApp ca)
        {
            var configFile = ca.Assembly.ManifestModule.Name + ".config";
            if (string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["FtpHost"])) throw new ArgumentException("'FtpHost' not set in " + configFile);
            if (string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["FtpUser"])) throw new ArgumentException("'FtpUser' not set in " + configFile);
            if (string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["FtpPass"])) throw new ArgumentException("'FtpPass' not set in " + configFile);
            var fi = new FileInfo(priceFilePath);
            // FtpProtocol must name a WinSCP Protocol member exactly; if it is missing or unknown,
            // Enum.Parse throws, which ends the run.
            var sessionOptions = new SessionOptions
            {
                HostName = ConfigurationManager.AppSettings["FtpHost"],
                UserName = ConfigurationManager.AppSettings["FtpUser"],
                Password = ConfigurationManager.AppSettings["FtpPass"],
                Protocol = (Protocol)Enum.Parse(typeof(Protocol), ConfigurationManager.AppSettings["FtpProtocol"])
            };
            if (sessionOptions.Protocol == Protocol.Sftp)
            {
                var hostKey = ConfigurationManager.AppSettings["FtpHostKey"];
                // The SFTP connection is pinned to the fingerprint, which must be given.
                if (!string.IsNullOrWhiteSpace(hostKey)) sessionOptions.SshHostKeyFingerprint = hostKey;
                else throw new ArgumentException("'FtpHostKey' not set in " + configFile);
            }
            using (var sess = new Session())
            {
                var dir = ConfigurationManager.AppSettings["FtpDir"];
                // A slash is added only when FtpDir is set and lacks one; an empty FtpDir leaves
                // only the file name as the remote path.
                if (!string.IsNullOrWhiteSpace(dir) && dir.Substring(dir.Length - 1, 1) != "/") dir += "/";
                dir += fi.Name;
                Log.Debug("upload path is {0}", dir);

                Log.Debug("connecting");
                sess.Open(sessionOptions);
                Log.Debug("uploading");
                // The third argument asks WinSCP to delete the local file after a successful
                // transfer, so the archive copy is the lasting local one.
                var uploaded = sess.PutFiles(priceFilePath, dir, true, null);
                Log.Debug("results: {0}", uploaded.IsSuccess);
                // Transfer failures are logged but not thrown, so the loop moves on to the next
                // store and the run can still return 0.
                if (uploaded.IsSuccess) Log.Debug("upload successful");
                else
                {
                    Log.Error("error uploading {0}", priceFilePath);
                    for (var ix = 0; ix < uploaded.Failures.Count; ix++) Log.Error("{0}", uploaded.Failures[ix].Message);
                }
            }
        }
    }
}
