/*
 * Pairs two control nodes, one from each compared tree, and wraps their child links position by
 * position in JointLink entries. Each JointLink builds a JointChain for the nodes its links lead
 * to, so constructing the root chain builds the whole paired tree.
 */
using System;
using System.Collections.Generic;
using App.Text;
using UnityEngine;

namespace Core
{
    internal class JointChain
    {
        private readonly IControlNode source;
        private readonly IControlNode target;

        private Vector3 m_Offset;
        private readonly IList<JointLink> m_Segments = new List<JointLink>();

        internal JointChain(IControlNode a
            , IControlNode b)
        {
            source = a;
            target = b;
            // Both trees must have the same child count at every level; a mismatch anywhere in the
            // tree throws from the constructor.
            if (a.Children().Count != b.Children().Count) throw new ArgumentException(StringResources.GetString4());
            for (var i = 0; i < a.Children().Count; i++)
                GetSegments().Add(new JointLink(a.Children()[i], b.Children()[i]));
        }

        internal IControlNode GetFirstChain()
        {
            return source;
        }

        internal IControlNode GetSecondChain()
        {
            return target;
        }

        internal bool IsPositionScored()
        {
            return GetSecondChain().IsActive();
        }

        internal IList<JointLink> GetSegments()
        {
            return m_Segments;
        }

        internal Vector3 GetOffset()
        {
            return m_Offset;
        }

        internal void SetOffset(Vector3 f)
        {
            m_Offset = f;
        }
    }
}
