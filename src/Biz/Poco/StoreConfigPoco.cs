namespace CydeRex.Biz.Poco
{
    /// <summary>
    /// A row of StoreConfig, as GetStoreIds reads it.
    /// </summary>
    public class StoreConfigPoco
    {
        public short StoreId { get; set; }
    }
}
