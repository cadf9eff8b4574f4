/*
 * Always-visible parameter store built from JSON. Its default value is whatever the current value
 * is, so resetting to default changes nothing. Parse reads a label, an array of entries mapped
 * from name to vector, and an initial value.
 */
using System.Collections.Generic;
using System.Linq;
using App.Text;
using Core;
using Limbs;
using SimpleJSON;
using UnityEngine;

namespace Pose.Sync {
    internal class MorphPreset : MorphedLimb {
        public override bool IsVisible() => true;
        public override float DefaultValue() => Value();

        internal MorphPreset(string label, IDictionary<string, Vector3> offsets, float value) : base(label, offsets) {
            SetValue(value);
        }

        /// <summary>
        /// ToDictionary throws ArgumentException if two entries share a name.
        /// </summary>
        internal static IParamStore Parse(JSONNode node) => new MorphPreset(node[StringResources.GetString159()].Value,
            node[StringResources.GetString160()].AsArray.Childs.ToDictionary(entry => entry[StringResources.GetString25()].Value,
                entry => JsonExtensions.ToVector3(entry[StringResources.GetString24()])), node[StringResources.GetString161()].AsFloat);
    }
}
