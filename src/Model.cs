/*
 * Persists plugin state as JSON files in the integration's data storage directory. Storage<T>
 * loads one object from a file, falling back to a new instance when the file is missing or holds
 * null, and rewrites the file on construction and on every Save. ListStorage<T> wraps a Storage of
 * a list and saves after each add or remove, matching entries by orderId.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Newtonsoft.Json;

using Brarovo.Front.Api.Data;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Extensions;

namespace Brarovo.Front.Api.VeldeDex
{
    public enum OrderStatusEnum
    {
        NEW = 0,
        PAID = 1,
        CANCELED = 2
    }

    public class CashLink
    {
        public QrResponse response { get; set; }
        public string number { get; set; }
    }

    public class Storage<T> where T : class, new()
    {
        private object lock_obj = new object();
        private string filename;
        private T data;

        /// <summary>
        /// Writing back right after loading means the file always exists once a Storage is built;
        /// for example, a missing file for a list becomes "[]".
        /// </summary>
        public Storage(string filename)
        {
            this.filename = filename;
            var dataPath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename);
            if (!File.Exists(dataPath))
            {
                data = new T();
            }
            else
            {
                data = JsonConvert.DeserializeObject<T>(File.ReadAllText(dataPath));
                if (data == null) data = new T();
            }

            Save();
        }

        public void Save()
        {
            // Only the file write is locked, not reads or changes to data.
            lock (lock_obj)
            {
                File.WriteAllText(
                    Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename),
                    JsonConvert.SerializeObject(data));
            }
        }

        public void RemoveAllData()
        {
            data = new T();
            Save();
        }

        /// <summary>
        /// Returns the live object, not a copy, so a change reaches disk only when Save is next
        /// called.
        /// </summary>
        public T GetData()
        {
            return data;
        }
    }

    public interface IStorageItem
    {
        Guid orderId { get; set; }
    }
    public class ListStorage<T> where T : IStorageItem
    {
        Storage<List<T>> storage;

        public ListStorage(string filename)
        {
            storage = new Storage<List<T>>(filename);
        }

        public void AddData(T item)
        {
            storage.GetData().Add(item);
            storage.Save();
        }
        public void RemoveData(Guid OrderId)
        {
            // Removes every entry with that orderId, not just one.
            storage.GetData().RemoveAll(a => a.orderId == OrderId);
            storage.Save();
        }

        internal T GetData(Guid OrderId)
        {
            // Returns the most recently added entry for the order, or default when there is none.
            return storage.GetData().LastOrDefault(a => a.orderId == OrderId);
        }

        internal List<T> GetAllData()
        {
            return storage.GetData();
        }

        internal void Save()
        {
            storage.Save();
        }

        internal void RemoveAllData()
        {
            storage.RemoveAllData();
        }
    }
}
