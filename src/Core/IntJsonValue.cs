/*
 * A SimpleJSON value built from an int that serializes as the bare AsInt digits, ignoring the
 * indent prefix when written to a builder.
 */
using SimpleJSON;
using UnityEngine;

namespace Core
{
    internal class IntJsonValue : SimpleJSON.JSONData
    {
        public IntJsonValue(int aData): base(aData)
        {
        }

        public override string ToString()
        { 
            return "" + this.AsInt; 
        }
        
        public override void ToString(string aPrefix, System.Text.StringBuilder sb)
        { 
            sb.Append(this.ToString());
        }
    }
}
