/*
 * Holds the list of order payment records from data.json in the data storage directory; the static
 * constructor loads it once on first use and keeps it in memory. Unlike Storage<T>, adding,
 * removing and clearing change only memory. The file is rewritten only when Save is called, so
 * callers must call it after changes. Lookups by order return the last matching record.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brarovo.Front.Api.VeldeDex
{
    public static class Storage
    {
        private static object lock_obj = new object();
        private static List<AlsarenSbpData> data { get; set; }

        static Storage()
        {
            // A missing file, or one that deserializes to null, yields an empty list, and nothing
            // is written here.
            var fn = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json");
            if (!File.Exists(fn))
            {
                data = new List<AlsarenSbpData>();
            }
            else
            {
                data = JsonConvert.DeserializeObject<List<AlsarenSbpData>>(File.ReadAllText(fn));
                if (data == null) data = new List<AlsarenSbpData>();
            }
        }

        public static void AddData(AlsarenSbpData item)
        {
            data.Add(item);
        }
        public static void RemoveData(Guid OrderId)
        {
            data.RemoveAll(a => a.orderId == OrderId);
        }

        public static void Save()
        {
            lock (lock_obj)
            {
                var fn = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json");
                File.WriteAllText(fn, JsonConvert.SerializeObject(data));
            }
        }

        internal static AlsarenSbpData GetData(Guid OrderId, OrderStatusEnum state)
        {
            return data.LastOrDefault(a => a.orderId == OrderId && a.status == state);
        }

        internal static AlsarenSbpData GetData(Guid OrderId)
        {
            return data.LastOrDefault(a => a.orderId == OrderId);
        }

        internal static List<AlsarenSbpData> GetData(bool processed)
        {
            // Records whose processed is null match neither true nor false.
            return data.Where(a => a.processed.HasValue && a.processed.Value == processed).ToList();
        }
        internal static List<AlsarenSbpData> GetData(OrderStatusEnum status)
        {
            return data.Where(a => a.status == status).ToList();
        }

        internal static void RemoveAllData()
        {
            data = new List<AlsarenSbpData>();
        }
    }
    public class AlsarenSbpData
    {
        public Guid orderId { get; set; }
        public OrderStatusEnum status { get; set; }
        public bool? processed { get; set; }
        public QrResponse response { get; set; }
        public decimal sum { get; set; }
        public QrRequest request { get; set; }
        /// <summary>
        /// JsonProperty lets Json.NET set payment through its internal setter when reading
        /// data.json; without it the value would not be restored on reload.
        /// </summary>
        [JsonProperty]
        public StateResponse payment { get; internal set; }
        public bool fastfood { get; set; }
        public bool printed { get; set; }
        public bool prepayment { get; set; }
    }
}
