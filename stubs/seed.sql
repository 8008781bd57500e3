-- A small seed in which each rule of the queries and of Program.cs has a row that shows it.
-- Dates are relative to the current date, so the seed stays valid.
set search_path = StoreDb;

-- two stores and the headquarters row that the store lookup skips
insert into StoreConfig values (1, 'SS'), (2, 'SS'), (99, 'HQ');
insert into MajorDepartment values (1, 'Grocery'), (2, 'Fresh'), (9, 'Other');
insert into Department values (10, 'Dry Goods', 1), (20, 'Produce', 2), (21, 'Meat', 2), (99, 'Supplies', 9);
insert into Brand values (1, 'Acme'), (2, 'Sun/Valley'), (3, 'Fresh Farms');

-- Upc, BrandId, BrandItemDescription, ProductSize, ProductUom, DepartmentId, ProductStatus, ProductType
insert into Product values
  ('0000000001001', 2, 'Apple Juice', 64, 'OZ', 10, '1', '0'),    -- single price, brand cut at '/', deposit
  ('0000000001002', 1, 'Corn|Flakes ', 12, 'OZ', 10, '1', '0'),   -- deal, '|' in the description
  ('0000000002001', 3, 'Bananas', 1, 'LB', 20, '1', '0'),         -- scale item
  ('0020001000000', 3, 'Ground Beef', 1, 'LB', 21, '1', '0'),     -- random weight, sold by LB
  ('0000000003001', 1, 'Long Grain Rice', 32, 'OZ', 10, '1', '0'),-- sale below the regular price
  ('0000000003002', 1, 'Pasta', 16, 'OZ', 10, '1', '0'),          -- sale not below it
  ('0000000003003', 1, 'Coffee', 12, 'OZ', 10, '1', '0'),         -- sale with a coupon
  ('0000000004001', 1, 'Old Soup', 10, 'OZ', 10, '3', '0'),       -- discontinued
  ('0000000004002', 1, 'Pumpkin Pie', 24, 'OZ', 10, '2', '0'),    -- seasonal, in an active tag group
  ('0000000004003', 1, 'Paper Bags', 1, 'EA', 99, '1', '0'),      -- department to exclude
  ('0000000005001', 1, 'Tea', 8, 'OZ', 10, '1', '0'),             -- movement only outside 90 days
  ('0000000005002', 1, 'Salt', 26, 'OZ', 10, '1', '0'),           -- no movement but TaxF 2, price multiple 0
  ('0000000000005', null, 'Deposit', 0, 'EA', 10, '1', '1');      -- the deposit (UserData2 5)

-- StoreId, Upc, PriceType, PriceMethod, DealQty, Price; store 2 priced differently
insert into ProductPrice values
  (1, '0000000001001', 'N', 'A', 1, 2.00), (2, '0000000001001', 'N', 'A', 1, 2.50),
  (1, '0000000001002', 'N', 'B', 3, 5.00), (2, '0000000001002', 'N', 'B', 3, 6.00),
  (1, '0000000002001', 'N', 'A', 1, 3.99), (1, '0020001000000', 'N', 'A', 1, 4.99),
  (1, '0000000003001', 'N', 'A', 1, 4.00), (1, '0000000003002', 'N', 'A', 1, 1.00),
  (1, '0000000003003', 'N', 'A', 1, 5.00), (1, '0000000004001', 'N', 'A', 1, 1.00),
  (1, '0000000004002', 'N', 'A', 1, 1.00), (1, '0000000004003', 'N', 'A', 1, 1.00),
  (1, '0000000005001', 'N', 'A', 1, 1.00), (1, '0000000005002', 'N', 'A', 0, 1.50),
  (1, '0000000000005', 'N', 'A', 1, 0.05),
  (1, '0000000009001', 'N', 'A', 1, 1.00);                         -- the coupon

-- StoreId, Upc, POSValid, TaxA, FoodStamp, TaxF
insert into ProductStore
  select 1, Upc, 1, 0, 1, case Upc when '0000000005002' then 2 else 1 end from Product where ProductType = '0'
  union all select 2, Upc, 1, 0, 1, 1 from Product where Upc like '000000000100_';
update ProductStore set TaxA = 1, FoodStamp = 0 where Upc = '0000000001001';

-- StoreID, UPC, WeightPriceRequired, UserData2
insert into Register4680
  select StoreId, Upc, case Upc when '0000000002001' then 1 else 0 end, case Upc when '0000000001001' then 5 else 0 end
  from ProductStore;

insert into Tag values (1, 'SEASONAL', 1);
insert into ProductTag values ('0000000004002', 1);

-- an active batch and one that has ended
insert into ProductBatchHeader values
  (1, 'Weekly|Ad', current_date - 3, current_date + 4),
  (2, 'Last week', current_date - 10, current_date - 1);
-- BatchId, UPC, BatchPriceMethod, BatchDealQty, BatchSpecialPrice, BatchMultiPriceGroup, CouponUPC
insert into ProductBatchDetail values
  (1, '0000000003001', 'A', 1, 2.50, 0, null),
  (1, '0000000003002', 'A', 2, 2.00, 0, null),
  (1, '0000000003003', 'A', 1, 4.00, 0, '0000000009001'),
  (2, '0000000003001', 'A', 1, 1.00, 0, null);

set search_path = DataWarehouse;
insert into product_dim select row_number() over (order by Upc), Upc from StoreDb.Product;
insert into daily_sales_fact
  select m.store, d.product_key, fn_DateToDateKey(current_date - m.days_ago), m.qty
  from (values (1, '0000000001001', 10, 2), (1, '0000000001001', 30, 3), (1, '0000000001002', 5, 4),
               (1, '0000000002001', 1, 7), (1, '0020001000000', 2, 3), (1, '0000000003001', 3, 1),
               (1, '0000000003002', 3, 1), (1, '0000000003003', 3, 1), (1, '0000000004001', 3, 1),
               (1, '0000000004002', 3, 1), (1, '0000000004003', 3, 1), (1, '0000000005001', 200, 6),
               (2, '0000000001001', 4, 9), (2, '0000000001002', 4, 1)) m(store, upc, days_ago, qty)
  join product_dim d on d.upc = m.upc;
