/*
 * Holds UIDynamic controls by string key for a host MVRScript. Subclasses add controls with
 * Register, which throws on a duplicate key, and decide in CanRemove whether a control may go;
 * Dispose clears everything through RemoveAll.
 */
using System.Collections.Generic;

namespace Core
{
    internal abstract class DynamicUIRegistry<T0> : System.IDisposable where T0 : UIDynamic
    {
        private readonly IDictionary<string, T0> _items;
            
        private readonly MVRScript _info;
        protected abstract bool CanRemove(string key, T0 control);
        
        protected MVRScript GetHost() {
            return _info;
        }
    
        protected DynamicUIRegistry(MVRScript info)
        {
            this._items    = new Dictionary<string, T0>();
            this._info = info;
        }
    
        protected void Register(string key, T0 item)
        {
            this._items.Add(key, item);
        }
 
        internal T0 Get(string key)
        {
            return this._items[key];
        }
 
        internal bool TryRemove(string key)
        {
            T0 item;
            // Short-circuits: CanRemove runs only for a present key, and the entry stays unless it
            // returns true.
            return _items.TryGetValue(key, out item) && this.CanRemove(key, item) && _items.Remove(key);
        }
 
        internal void RemoveAll()
        {
            foreach (KeyValuePair<string, T0> pair in this._items)
            {
                // The CanRemove result is ignored here, and every entry is cleared regardless.
                this.CanRemove(pair.Key, pair.Value);
            }
 
            this._items.Clear();
        }
 
        public void Dispose()
        {
            this.RemoveAll();
        }
    }
}
