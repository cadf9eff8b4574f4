/*
 * Maps Vector3 to and from JSON objects keyed by three string resources, turns string lists into
 * JSON arrays, and merges JSON trees in place. MergeInto picks by node kind: objects merge key by
 * key and arrays index by index. Any other node returns false, so the caller overwrites that slot
 * in the target with the source node.
 */
using System.Collections.Generic;

using UnityEngine;
using SimpleJSON;
using App.Text;

namespace Core
{
    internal static class JsonExtensions
    {
        internal static UnityEngine.Vector3 ToVector3(this SimpleJSON.JSONNode node)
        {
            return new UnityEngine.Vector3(node[StringResources.GetString26()].AsFloat, node[StringResources.GetString27()].AsFloat, node[StringResources.GetString28()].AsFloat);
        }
 
        internal static SimpleJSON.JSONClass ToJsonObject(this UnityEngine.Vector3 vector3)
        {
            SimpleJSON.JSONClass json = new SimpleJSON.JSONClass();
            json.Add(StringResources.GetString26(), new SimpleJSON.JSONData(vector3.x));
            json.Add(StringResources.GetString27(), new SimpleJSON.JSONData(vector3.y));
            json.Add(StringResources.GetString28(), new SimpleJSON.JSONData(vector3.z));
            return json;
        }

        internal static SimpleJSON.JSONArray ToJsonArray(this IList<string> enumerable)
        {
            SimpleJSON.JSONArray array = new SimpleJSON.JSONArray();
            foreach (string item in enumerable)
            {
                array.Add(new SimpleJSON.JSONData(item));
            }
 
            return array;
        }

        // merge JSONNode
        internal static bool MergeObjectInto(this SimpleJSON.JSONClass self, SimpleJSON.JSONNode target)
        {
            foreach (string key in self.Keys)
            {
                // Nested objects or arrays merge recursively, and leaves replace the target value.
                // With key a present in both, merging {a:{b:1}} into {a:{b:2,c:3}} leaves
                // {a:{b:1,c:3}}.
                if (!self[key].MergeInto(target[key]))
                {
                    target[key] = self[key];
                }
            }

            // Returning true for any container means a parent never replaces a nested container
            // wholesale.
            return true;
        }

        internal static bool MergeArrayInto(this SimpleJSON.JSONArray self, SimpleJSON.JSONNode target)
        {
            // Index-based: element i of self overwrites or merges into element i of target.
            for (int i = 0; i < self.Count; i++)
            {
                if (!self[i].MergeInto(target[i]))
                {
                    // Target elements past the source's count are left unchanged.
                    target[i] = self[i];
                }
            }
            
            return true;
        }

        internal static bool MergeInto(this SimpleJSON.JSONNode self, SimpleJSON.JSONNode target)
        {
            if (self.AsObject != null)
            {
                return self.AsObject.MergeObjectInto(target);
            }

            if (self.AsArray != null)
            {
                return self.AsArray.MergeArrayInto(target);
            }
 
            return false;
        }
    }
}
