/*
 * Groups visits into visitors with a union-find over visit indices. The first pass joins each
 * visit to the first earlier visit that shares an address or a key/value pair. The second pass
 * names each group by its root index and fills both lookup tables.
 */
using System.Collections.Generic;
using System.Linq;

namespace VisitorRelationContainer
{
    public class SimpleVisit
    {
        public int ID { get; set; }
        public string ipAddress { get; set; }
        public string SiteID { get; set; }
        public Dictionary<string, string> fieldVals { get; set; }
    }
    public class Visitor
    {
        public HashSet<string> ipAddresses = new HashSet<string>();
    }
    /// <summary>
    /// Links visits that share an address, or the same value under the same field key, into
    /// visitors; links are transitive and null or empty values link nothing.
    /// </summary>
    public class VisitorRelationContainer
    {
        public Dictionary<string, Visitor> visitorList = new Dictionary<string, Visitor>();
        public Dictionary<string, Dictionary<string, string>> fieldToVisitorSet = new Dictionary<string, Dictionary<string, string>>();

        public VisitorRelationContainer(List<SimpleVisit> visits)
        {
            // Each visit starts as its own root; parent entries are only ever pointed at another
            // visit's root.
            var parent = Enumerable.Range(0, visits.Count).ToArray();
            // Path halving: every step repoints a node at its grandparent, so later lookups get
            // shorter.
            int Find(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
            // The address is keyed under a null key, so an address never matches a field value
            // with the same text.
            var firstVisit = new Dictionary<(string, string), int>();
            for (int i = 0; i < visits.Count; i++)
                foreach (var (key, value) in visits[i].fieldVals.Select(f => (f.Key, f.Value)).Append((null, visits[i].ipAddress)))
                    if (string.IsNullOrEmpty(value)) continue;
                    else if (firstVisit.TryGetValue((key, value), out var j)) parent[Find(i)] = Find(j);
                    else firstVisit[(key, value)] = i;
            for (int i = 0; i < visits.Count; i++)
            {
                // The visitor ID is the root index as text, so it depends on visit order. For
                // example, visits 0 (ip1), 1 (ip1, e1) and 2 (ip2, e1) all reach root 0 and get ID
                // "0".
                var id = Find(i).ToString();
                if (!visitorList.TryGetValue(id, out var visitor)) visitorList[id] = visitor = new Visitor();
                if (!string.IsNullOrEmpty(visits[i].ipAddress)) visitor.ipAddresses.Add(visits[i].ipAddress);
                foreach (var field in visits[i].fieldVals)
                {
                    if (!fieldToVisitorSet.TryGetValue(field.Key, out var values)) fieldToVisitorSet[field.Key] = values = new Dictionary<string, string>();
                    // Later visits may overwrite a value, but equal values share a root, so the
                    // stored ID stays the same. A key's table is created even when all its values
                    // are empty.
                    if (!string.IsNullOrEmpty(field.Value)) values[field.Value] = id;
                }
            }
        }
    }
}
