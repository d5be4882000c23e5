/*
 * An observable list of Spec items with a size cap, meant for binding and for saving to or loading
 * from a JSON array. Add drops new items once the list is full, while Insert always places the
 * item and then trims the tail back down to Capacity.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace _IXDEZA
{
    public class SpecCollection : ObservableCollection<Spec>
    {
        private int capacity;

        public int Capacity
        {
            get
            {
                return this.capacity;
            }
            set
            {
                this.capacity = value;
            }
        }

        public SpecCollection() : this(1000) { }

        public SpecCollection(int capacity)
        {
            Capacity = capacity;
        }

        public new void Add(Spec spec)
        {
            if (Count > Capacity)
                throw new Exception("Count > Capacity");

            // At capacity the new item is silently ignored rather than raising an error.
            if (Count == Capacity)
                return;

            base.Add(spec);
        }

        public new void Insert(int index, Spec spec)
        {
            base.Insert(index, spec);
            // With Capacity 3 and three items, inserting at 0 leaves four items, so the loop
            // removes index 3, which was the previous last item.
            for (int i = Count - 1; i >= Capacity; i--)
            {
                RemoveAt(i);
            }
        }

        public static SpecCollection FromJson(String json)
        {
            return Spec.FromJArrayResponse((JArray)JsonConvert.DeserializeObject(json));
        }

        public string ToJson()
        {
            var sb = new StringBuilder("[");

            for (int i = 0; i < Items.Count; i++)
            {
                // Each item's Json text is concatenated as is between commas, so it must already
                // be valid JSON for FromJson to read the result back.
                sb.Append(Items[i].Json);
                if (i != Items.Count - 1) { sb.Append(","); }
            }

            sb.Append("]");

            return sb.ToString();
        }
    }
}
