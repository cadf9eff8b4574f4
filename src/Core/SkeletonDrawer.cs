/*
 * Draws a paired skeleton as colored lines and points, green where the error values last stored on
 * its parts are small and red where they are large. DrawChain pushes geometry into a LineDrawer,
 * UpdateLineMesh builds the mesh, and RenderLines draws it with the material. AcquireLock hands
 * out a lock that every instance shares.
 */
using System;
using System.Threading;
using App.Text;
using Pose.Sync;
using UnityEngine;

namespace Core
{
    internal class SkeletonDrawer
    {
        private readonly DrawUtils.LineDrawer drawer;
        private readonly Material material;

        internal SkeletonDrawer()
        {
            drawer = new DrawUtils.LineDrawer();
            material = new Material(Shader.Find(StringResources.GetString1())) {color = Color.white};
            material.SetFloat(StringResources.GetString2(), 1f);
            material.SetFloat(StringResources.GetString3(), 1f);
        }

        internal void ClearLines()
        {
            drawer.Clear();
        }

        internal void DestroyMaterial()
        {
            UnityEngine.Object.Destroy(material);
        }

        /// <summary>
        /// Takes the absolute value, clamps it to 0..1 and blends from green to red: 0.5 gives the
        /// midpoint, and 1 or more gives pure red.
        /// </summary>
        private Color combinedColor(float value)
        {
            return Color.Lerp(Color.green, Color.red, Mathf.Clamp01(Mathf.Abs(value)));
        }

        internal void DrawChain(PairWalker node
            , Vector3 centerPoint
            , Vector3 forward
            , bool drawWeights
            , bool drawGoalpost)
        {
            // The root offset magnitude is scaled by 15, so an offset of about 0.067 or more shows
            // full red.
            var nodeColor = combinedColor(node.GetLink().GetOffset().magnitude * 15f);
            // Points are rotated so that model forward faces the given forward, then moved to
            // centerPoint.
            var rotation = Quaternion.FromToRotation(Vector3.forward, forward);
            // Goalpost lines run in magenta from the owner's morphed position to its anchor and to
            // its pivot, each end marked with a small point. They are drawn only when drawGoalpost
            // is set and the second body is an AtomPoseController.
            if (drawGoalpost && node.GetSecondBody() is AtomPoseController)
            {
                var goalpost = node.GetSecondBody() as AtomPoseController;
                drawer.PushLine(rotation * goalpost.Owner().MorphedPosition() + centerPoint
                    , rotation * goalpost.Owner().Anchor() + centerPoint
                    , Color.magenta);
                drawer.PushPoint(rotation * goalpost.Owner().Anchor() + centerPoint, Color.magenta, 0.0025f);
                drawer.PushLine(rotation * goalpost.Owner().MorphedPosition() + centerPoint
                    , rotation * goalpost.Owner().Pivot() + centerPoint
                    , Color.magenta);
                drawer.PushPoint(rotation * goalpost.Owner().Pivot() + centerPoint,
                    Color.magenta, 0.0025f);
            }

            // The root line joins the two trees' root nodes and is colored by their offset.
            drawer.PushLine(rotation * node.GetLink().GetFirstChain().MorphedPosition() + centerPoint
                , rotation * node.GetLink().GetSecondChain().MorphedPosition() + centerPoint
                , nodeColor);

            foreach (var branch in node.GetEntries())
            {
                var startColor = combinedColor(branch.GetChain().GetOffset().magnitude * 15f);
                // Length scores are scaled by 100, so a score of 0.01 either way is already full
                // red.
                var endColor = combinedColor(Mathf.Abs(branch.GetScore()) * 100f);
                // The first tree's link is drawn in white only with drawWeights; the second tree's
                // link is always drawn, colored by its length score.
                if (drawWeights)
                    drawer.PushLine(rotation * branch.GetFirstJoint().GetFirst().MorphedPosition() + centerPoint
                        , rotation * branch.GetFirstJoint().GetSecond().MorphedPosition() + centerPoint
                        , Color.white);
                drawer.PushLine(rotation * branch.GetSecondJoint().GetFirst().MorphedPosition() + centerPoint
                    , rotation * branch.GetSecondJoint().GetSecond().MorphedPosition() + centerPoint
                    , endColor);
                // Joins the paired end nodes, colors the line by their chain offset, and marks the
                // second node with a point.
                drawer.PushLine(rotation * branch.GetChain().GetFirstChain().MorphedPosition() + centerPoint
                    , rotation * branch.GetChain().GetSecondChain().MorphedPosition() + centerPoint
                    , startColor);
                drawer.PushPoint(rotation * branch.GetChain().GetSecondChain().MorphedPosition() + centerPoint, startColor, 0.005f);
            }

            drawer.PushPoint(rotation * node.GetLink().GetSecondChain().MorphedPosition() + centerPoint, nodeColor, 0.005f);
        }

        /// <summary>
        /// Uses the transform's world position and forward as centerPoint and forward.
        /// </summary>
        internal void DrawChainAt(PairWalker node
            , Transform transform
            , bool drawWeights
            , bool drawGoalpost)
        {
            DrawChain(
                node
                , transform.position
                , transform.forward
                , drawWeights
                , drawGoalpost);
        }

        internal void UpdateLineMesh()
        {
            drawer.UpdateMesh();
        }

        internal void RenderLines()
        {
            drawer.DrawMesh(material, 0);
        }

        /// <summary>
        /// Enters a monitor on one static object when built and exits it on Dispose, so all drawers
        /// share a single lock.
        /// </summary>
        private class MonitorLock : IDisposable
        {
            private static readonly object lockObject = new object();

            internal MonitorLock()
            {
                Monitor.Enter(lockObject);
            }

            void IDisposable.Dispose()
            {
                Monitor.Exit(lockObject);
            }
        }

        /// <summary>
        /// Blocks until the lock is free; dispose the result, as with a using block, to release it.
        /// </summary>
        internal IDisposable AcquireLock()
        {
            return new MonitorLock();
        }
    }
}
