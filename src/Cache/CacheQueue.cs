using System;

namespace Lib_Shared.Cache
{
    /// <summary>
    /// The message posted to the "createcache" queue as JSON, one per cache update request.
    /// </summary>
    public class CacheQueue
    {
        public int StoreId { get; set; }
        public StoreEventType CacheTypeId { get; set; }
        public DateTime CreationDate { get; set; }
    }
}
