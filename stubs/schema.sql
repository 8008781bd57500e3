-- The two SQL Server databases as PostgreSQL schemas, named as App.config's Initial Catalogs:
-- the tables and columns that the program's queries read, with SQL Server's kinds of types
-- (bit flags as smallint, prices as decimals, UPCs as digit strings).

create schema StoreDb;
create table StoreDb.StoreConfig (StoreId smallint primary key, SoftwareVersion varchar(10));
create table StoreDb.MajorDepartment (MajorDepartmentId int primary key, MajorDepartmentName varchar(40));
create table StoreDb.Department (DepartmentId int primary key, DepartmentName varchar(40), MajorDepartmentId int);
create table StoreDb.Brand (BrandId int primary key, BrandName varchar(40));
create table StoreDb.Product (Upc varchar(13) primary key, BrandId int, BrandItemDescription varchar(60),
  ProductSize decimal(9,3), ProductUom varchar(4), DepartmentId int, ProductStatus char(1), ProductType char(1));
create table StoreDb.ProductPrice (StoreId smallint, Upc varchar(13), PriceType char(1), PriceMethod char(1),
  DealQty smallint, Price decimal(9,2));
create table StoreDb.ProductStore (StoreId smallint, Upc varchar(13), POSValid smallint, TaxA smallint,
  FoodStamp smallint, TaxF smallint);
create table StoreDb.Register4680 (StoreID smallint, UPC varchar(13), WeightPriceRequired smallint, UserData2 smallint);
create table StoreDb.Tag (TagId int primary key, TagGroup varchar(20), IsActive smallint);
create table StoreDb.ProductTag (Upc varchar(13), TagId int);
create table StoreDb.ProductBatchHeader (BatchId int primary key, Description varchar(60), StartDate timestamp, EndDate timestamp);
create table StoreDb.ProductBatchDetail (BatchId int, UPC varchar(13), BatchPriceMethod char(1), BatchDealQty smallint,
  BatchSpecialPrice decimal(9,2), BatchMultiPriceGroup smallint, CouponUPC varchar(13));

-- SQL Server compares a string with a number as a number: Dapper's string parameters (and the null
-- of an empty list) against int columns.
create function StoreDb.int_eq_text(integer, text) returns boolean immutable language sql return $1 = $2::integer;
create function StoreDb.int_ne_text(integer, text) returns boolean immutable language sql return $1 <> $2::integer;
create operator StoreDb.= (leftarg = integer, rightarg = text, function = StoreDb.int_eq_text, negator = operator(StoreDb.<>));
create operator StoreDb.<> (leftarg = integer, rightarg = text, function = StoreDb.int_ne_text, negator = operator(StoreDb.=));

create schema DataWarehouse;
create table DataWarehouse.product_dim (product_key int primary key, upc varchar(13));
create table DataWarehouse.daily_sales_fact (store_key int, product_key int, trans_date_key int, sales_quantity decimal(9,2));
-- the date as a yyyymmdd int
create function DataWarehouse.fn_DateToDateKey(d timestamp) returns int language sql return to_char(d, 'YYYYMMDD')::int;
