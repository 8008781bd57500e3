using System;
using System.Configuration;

namespace CydeRex.Settings
{
    public enum StoreType
    {
        Store,
        Headquarters
    }

    public static class Licensing
    {
        /// <summary>
        /// The install's type, from the setting StoreType of the program's config file; Store when
        /// it is not set.
        /// </summary>
        public static StoreType StoreType
        {
            get
            {
                var storeType = ConfigurationManager.AppSettings["StoreType"];
                if (string.IsNullOrWhiteSpace(storeType)) return StoreType.Store;
                return (StoreType)Enum.Parse(typeof(StoreType), storeType);
            }
        }
    }
}
