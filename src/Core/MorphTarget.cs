/*
 * Reads a named 3D offset from a JSON node. The name and each of the x, y and z components come
 * from fixed keys, and the position sits under its own child node.
 */
using App.Text;
using SimpleJSON;
using UnityEngine;

namespace Core {
    internal class MorphTarget {
        private readonly string name;
        private readonly Vector3 offset;

        public string GetName() => name;
        public Vector3 GetOffset() => offset;

        private MorphTarget(string name, Vector3 offset) {
            this.name = name;
            this.offset = offset;
        }

        internal static MorphTarget Parse(JSONNode node) {
            var position = node[StringResources.GetString24()];
            return new MorphTarget(node[StringResources.GetString25()].Value,
                new Vector3(position[StringResources.GetString26()].AsFloat, position[StringResources.GetString27()].AsFloat, position[StringResources.GetString28()].AsFloat));
        }
    }
}
