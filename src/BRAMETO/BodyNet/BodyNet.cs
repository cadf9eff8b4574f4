using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using App.Text;
using Core;
using Limbs;
using Pose.Sync;
using UnityEngine;
using UnityEngine.UI;

namespace BRAMETO.BodyNet
{
    public class BodyNet : MVRScript, ITextParam
    {
        private readonly FeatureHost controller = new StatusFeature();
        private readonly IDictionary<string, UIDynamicButton> buttonCache = new Dictionary<string, UIDynamicButton>();
        private readonly SkeletonDrawer skeletonDrawer = new SkeletonDrawer();
        private Atom m_SelectedAtom;

        private static System.Nullable<int> m_InstanceNumber;

        internal static System.Nullable<int> GetInstanceIndex()
        {
            return m_InstanceNumber;
        }

        private static void SetInstanceIndex(System.Nullable<int> f)
        {
            m_InstanceNumber = f;
        }

        System.Nullable<int> ITextParam.Index()
        {
            return GetInstanceIndex();
        }

        void ITextParam.SetIndex(System.Nullable<int> f)
        {
            SetInstanceIndex(f);
        }

        string ITextParam.Description()
        {
            return this.ResolveSourceAtomName();
        }

        string ITextParam.Title()
        {
            return StringResources.GetString58();
        }

        System.Text.RegularExpressions.Regex ITextParam.Matcher()
        {
            return cachedDataRegex;
        }

        private static readonly Font defaultFont = (Font)(Resources.GetBuiltinResource(typeof (Font), StringResources.GetString54()));

        internal Atom FindTargetAtom()
        {
            // The cached atom is kept until it is destroyed; only then does the search run again.
            // The result is null when no atom of the matching type is female.
            if (m_SelectedAtom == null || m_SelectedAtom.destroyed)
                m_SelectedAtom =
                    SuperController.singleton.GetAtoms()
                        .FirstOrDefault(f => f.type == StringResources.GetString157() && IsFemale(f));
            return m_SelectedAtom;
        }
        internal SkeletonDrawer GetSkeletonDrawer()
        {
            return skeletonDrawer;
        }

        internal AtomContext BuildMatchResult()
        {
            return AtomContext.Create(this);
        }

        internal string ResolveSourceAtomName()
        {
            // The name must contain '_'. Otherwise IndexOf returns -1 and Substring throws.
            var prefix = name.Substring(0, name.IndexOf('_'));
            var jsonEntry = ((JSONStorable)manager).GetJSON()[StringResources.GetString59()][prefix]
                .Value;
            return this.TrimAtSeparator(jsonEntry);
        }

        internal string TrimAtSeparator(string f)
        {
            var index = f.IndexOf(StringResources.GetString5());
            // A missing separator and a separator at position 0 both give an empty string.
            if (index <= 0) return string.Empty;
            return f.Substring(0, index);
        }

        public BodyNet()
        {
            // Subscribed in the constructor so that failures during Init are also handled. The
            // handler is removed in destroy; without that, the static event keeps this instance
            // reachable.
            ErrorGuard.errorHandlers += onBodyNetException;
        }

        public override void Init()
        {
            base.Init();
            ErrorGuard.SafeInvoke(InitData);
        }

        private void onBodyNetException(Exception f)
        {
            StopAllCoroutines();
            // Disables both the component and its stored toggle so the plugin stays off after an
            // error.
            enabledJSON.val = enabled = false;
        }

        private static readonly Regex cachedDataRegex = new Regex(StringResources.GetString60());

        private void InitData()
        {
            var data = NumberedMatch.Create(this);
            ErrorGuard.CurrentInfo = data;
            // The index is static, so it is shared by every instance. It is only set while it is
            // unset or below 1, so the first valid index is kept.
            if (GetInstanceIndex() == null || GetInstanceIndex() < 1)
                SetInstanceIndex(data.GetValueStart());
            controller.Activate(this);
        }

        private static bool IsFemale(Atom atom)
        {
            var geometry = atom.GetComponentInChildren<DAZCharacterSelector>();
            if (geometry == null)
                return false;
            return geometry.gender == DAZCharacterSelector.Gender.Female;
        }

        public UIDynamic CreateHeader(string val
            , bool rightSide = false)
        {
            // The spacer supplies layout space; the Text added to it turns it into a header.
            var controlsCreator = CreateSpacer(rightSide);
            controlsCreator.height = 40f;
            var text = controlsCreator.gameObject.AddComponent<Text>();
            text.font = defaultFont;
            text.text = val;
            text.fontSize = 28;
            text.fontStyle = FontStyle.Bold;
            text.color = new Color(0.95f, 0.9f, 0.92f);
            return controlsCreator;
        }

        public void DestroyHeader(UIDynamic header)
        {
            if (header != null)
                RemoveSpacer(header);
        }

        public UIDynamicButton AddButton(string label
            , bool rightSide
            , Action callback)
        {
            var result = CreateButton(label, rightSide);
            result.button.onClick.AddListener(() => callback());
            // Dictionary.Add throws on a duplicate label, so labels must be unique while their
            // buttons exist.
            buttonCache.Add(label, result);
            return result;
        }

        public void DestroyButton(string label)
        {
            // Unknown labels are ignored.
            if (buttonCache.ContainsKey(label))
            {
                RemoveButton(buttonCache[label]);
                buttonCache.Remove(label);
            }
        }

        public void DestroyButtons()
        {
            // Every button is removed from the UI before the cache is cleared, so none are left
            // orphaned.
            foreach (var button in buttonCache)
                RemoveButton(button.Value);
            buttonCache.Clear();
        }

        public void Destroy(UIDynamicToggle toggle)
        {
            if (toggle != null)
                RemoveToggle(toggle);
        }

        public void Destroy(UIDynamicSlider slider)
        {
            if (slider != null)
                RemoveSlider(slider);
        }

        public void Destroy(UIDynamicTextField textField)
        {
            if (textField != null)
                RemoveTextField(textField);
        }

        public void Update()
        {
            controller.StartFeatures();
        }

        public void FixedUpdate()
        {
            controller.UpdateFeatures();
        }

        public void OnEnable()
        {
            controller.RefreshFeatures();
        }

        public void OnDisable()
        {
            controller.StopFeatures();
        }

        public void OnDestroy()
        {
            ErrorGuard.SafeInvoke(destroy);
        }

        private void destroy()
        {
            // Features are disposed before the atom and buttons are released, while those are
            // still available.
            controller.DisposeFeatures();
            m_SelectedAtom = null;
            DestroyButtons();
            skeletonDrawer.DestroyMaterial();
            ErrorGuard.errorHandlers -= onBodyNetException;
        }
    }
}

namespace Core
{
    internal static class ModelFactory
    {
        internal const string ResourceBundleName = "BRAMETO.BodyNet_Resources";

        internal static string GetDefaultResourcePath()
        {
            return GetResourcePath(StringResources.GetString0());
        }

        internal static string GetResourcePath(string name)
        {
            return PackageVersion.ResolveVersionedPackage(name);
        }

        internal static int GetResourceVersion(string name)
        {
            return PackageVersion.GetPackageVersionOrLog(name);
        }
    }

    internal class AtomContext : NumberedMatch
    {
        private string m_GroupValue;
        private bool m_HasGroup;

        internal new string GetMatch()
        {
            return m_GroupValue;
        }

        private void SetGroupValue(string f)
        {
            m_GroupValue = f;
        }

        internal bool HasGroup()
        {
            return m_HasGroup;
        }

        private void SetHasGroup(bool f)
        {
            m_HasGroup = f;
        }

        internal string GetQualifiedName()
        {
            // The constructor has already appended the group to the name.
            return base.GetName();
        }

        internal new string GetValueStart()
        {
            return HasGroup() ? StringResources.GetString62() + GetMatch() + StringResources.GetString63() : null;
        }

        private AtomContext(ITextParam controller) : base(controller)
        {
            // The group is only taken when the base match succeeded. It is appended to the name,
            // and GetQualifiedName and GetValueStart then include it.
            if (base.IsValid() && base.GetMatch().Success)
            {
                SetGroupValue(base.GetMatch().Groups[StringResources.GetString64()].Value);
                base.SetName(base.GetName() + StringResources.GetString61() + GetMatch());
                SetHasGroup(true);
            }
        }

        public override string ToString()
        {
            if (!HasGroup()) 
                return base.GetName() + StringResources.GetString65();
            return ToStartString();
        }

        internal new static AtomContext Create(ITextParam controller)
        {
            return new AtomContext(controller);
        }
    }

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

        private Color combinedColor(float value)
        {
            // The absolute value is clamped to 0..1, so any input of 1 or more is fully red.
            return Color.Lerp(Color.green, Color.red, Mathf.Clamp01(Mathf.Abs(value)));
        }

        internal void DrawChain(PairWalker node
            , Vector3 centerPoint
            , Vector3 startPoint
            , bool drawWeights
            , bool drawGoalpost)
        {
            // Offsets are scaled by 15, so a magnitude of about 0.067 already shows fully red.
            var nodeColor = combinedColor(node.GetLink().GetOffset().magnitude * 15f);
            // Turns the pose so its forward axis follows the given direction. Every point is
            // rotated first and only then moved to the center point.
            var localRotationPoint = Quaternion.FromToRotation(Vector3.forward, startPoint);
            if (drawGoalpost && node.GetSecondBody() is AtomPoseController)
            {
                var goalpost = node.GetSecondBody() as AtomPoseController;
                drawer.PushLine(localRotationPoint * goalpost.Owner().Scale() + centerPoint
                    , localRotationPoint * goalpost.Owner().Anchor() + centerPoint
                    , Color.magenta);
                drawer.PushPoint(localRotationPoint * goalpost.Owner().Anchor() + centerPoint, Color.magenta, 0.0025f);
                drawer.PushLine(localRotationPoint * goalpost.Owner().Scale() + centerPoint
                    , localRotationPoint * goalpost.Owner().Pivot() + centerPoint
                    , Color.magenta);
                drawer.PushPoint(localRotationPoint * goalpost.Owner().Pivot() + centerPoint,
                    Color.magenta, 0.0025f);
            }

            drawer.PushLine(localRotationPoint * node.GetLink().GetFirstChain().Scale() + centerPoint
                , localRotationPoint * node.GetLink().GetSecondChain().Scale() + centerPoint
                , nodeColor);

            foreach (var branch in node.GetEntries())
            {
                var startColor = combinedColor(branch.GetChain().GetOffset().magnitude * 15f);
                // Scores are scaled by 100, so |score| >= 0.01 is fully red.
                var endColor = combinedColor(Mathf.Abs(branch.GetScore()) * 100f);
                if (drawWeights)
                    drawer.PushLine(localRotationPoint * branch.GetFirstJoint().GetFirst().Scale() + centerPoint
                        , localRotationPoint * branch.GetFirstJoint().GetSecond().Scale() + centerPoint
                        , Color.white);
                drawer.PushLine(localRotationPoint * branch.GetSecondJoint().GetFirst().Scale() + centerPoint
                    , localRotationPoint * branch.GetSecondJoint().GetSecond().Scale() + centerPoint
                    , endColor);
                drawer.PushLine(localRotationPoint * branch.GetChain().GetFirstChain().Scale() + centerPoint
                    , localRotationPoint * branch.GetChain().GetSecondChain().Scale() + centerPoint
                    , startColor);
                drawer.PushPoint(localRotationPoint * branch.GetChain().GetSecondChain().Scale() + centerPoint, startColor, 0.005f);
            }

            drawer.PushPoint(localRotationPoint * node.GetLink().GetSecondChain().Scale() + centerPoint, nodeColor, 0.005f);
        }

        internal void DrawChainAt(PairWalker node
            , Transform script
            , bool drawWeights
            , bool drawGoalpost)
        {
            DrawChain(
                node
                , script.position
                , script.forward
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
        /// The lock object is static, so every SkeletonDrawer shares one lock. The holder must
        /// dispose it on the same thread that took it, or Monitor.Exit throws.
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

        internal IDisposable AcquireLock()
        {
            return new MonitorLock();
        }
    }

    internal class BonePair
    {
        private readonly PairLink m_UpstreamNode;
        private readonly PairLink m_DownstreamNode;

        internal BonePair(PairLink a
            , PairLink b)
        {
            m_UpstreamNode = a;
            m_DownstreamNode = b;
        }

        internal PairLink GetFirstJoint()
        {
            return m_UpstreamNode;
        }

        internal PairLink GetSecondJoint()
        {
            return m_DownstreamNode;
        }

        internal float GetAngle()
        {
            // Unsigned angle between the two bone directions, from 0 to 180 degrees. It is 0 if
            // either bone has zero length.
            return Vector3.Angle(GetFirstJoint().GetSecond().Scale() - GetFirstJoint().GetFirst().Scale(), GetSecondJoint().GetSecond().Scale() - GetSecondJoint().GetFirst().Scale());
        }
    }

    internal class AngleDelta
    {
        internal static float CalculateAngleDelta(BonePair currentAngle
            , BonePair nextAngle)
        {
            // Sign is next minus current. The angle is never negative, so the result is between
            // -36 and 36.
            return (nextAngle.GetAngle() - currentAngle.GetAngle()) / 5f;
        }
    }

    internal class BoneConstraint
    {
        private readonly BonePair source;
        private readonly BonePair target;
        private float m_AngularPull;

        internal BoneConstraint(BonePair a
            , BonePair b)
        {
            source = a;
            target = b;
        }

        internal BonePair GetFirstBone()
        {
            return source;
        }

        internal BonePair GetSecondBone()
        {
            return target;
        }

        internal float GetStrength()
        {
            return m_AngularPull;
        }

        internal void SetStrength(float f)
        {
            m_AngularPull = f;
        }

        internal bool IsAligned()
        {
            // Reads IsLocked on the second bone's first joint.
            return GetSecondBone().GetFirstJoint().GetSecond().IsLocked();
        }
    }

    internal static class PositionDelta
    {
        internal static Vector3 CalculatePositionDelta(IControlNode currentOffset
            , IControlNode nextOffset)
        {
            // Sign is current minus next, scaled by 4. A 0.1 unit shift gives a magnitude of 0.4
            // before it is scored.
            return (currentOffset.Scale() - nextOffset.Scale()) * 4f;
        }
    }

    internal class JointChain
    {
        private readonly IControlNode source;
        private readonly IControlNode target;

        private Vector3 m_NodeVelocity;
        private readonly IList<JointLink> m_Branches = new List<JointLink>();

        internal JointChain(IControlNode a
            , IControlNode b)
        {
            source = a;
            target = b;
            // Both sides need the same number of children so that they can be paired by index.
            // Building a JointLink builds a nested JointChain, so the whole tree is built and
            // checked here.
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

        internal bool IsSecondChainTerminal()
        {
            // Returns IsActive of the second node; the error calculator uses it to decide whether
            // to add the position term.
            return GetSecondChain().IsActive();
        }

        internal IList<JointLink> GetSegments()
        {
            return m_Branches;
        }

        internal Vector3 GetOffset()
        {
            return m_NodeVelocity;
        }

        internal void SetOffset(Vector3 f)
        {
            m_NodeVelocity = f;
        }
    }

    internal class JointLink
    {
        private readonly PairLink source;
        private readonly PairLink target;
        private readonly JointChain m_Path;

        private readonly IList<BoneConstraint> m_Sections =
            new List<BoneConstraint>();

        private float m_Weight;
        internal JointLink(PairLink a, PairLink b)
        {
            source = a;
            target = b;
            // The child chain must be built before the loop. Its constructor throws when the two
            // child counts differ, so the paired enumeration below never drops unmatched children.
            m_Path = new JointChain(a.GetSecond(), b.GetSecond());
            var enumerator = a.GetSecond().Children().GetEnumerator();
            var otherEnumerator = b.GetSecond().Children().GetEnumerator();
            while (enumerator.MoveNext() && otherEnumerator.MoveNext())
            {
                var upstreamAngle = new BonePair(a, enumerator.Current);
                var downstreamAngle = new BonePair(b, otherEnumerator.Current);
                GetLinks().Add(new BoneConstraint(upstreamAngle, downstreamAngle));
            }
        }

        internal PairLink GetFirstJoint()
        {
            return source;
        }

        internal PairLink GetSecondJoint()
        {
            return target;
        }

        internal IList<BoneConstraint> GetLinks()
        {
            return m_Sections;
        }

        internal JointChain GetChain()
        {
            return m_Path;
        }

        internal float GetScore()
        {
            return m_Weight;
        }

        internal void SetScore(float f)
        {
            m_Weight = f;
        }

        internal bool IsSecondJointLeaf()
        {
            // Returns IsEnabled of the second joint; the error calculator uses it to decide
            // whether to add the length term.
            return GetSecondJoint().IsEnabled();
        }
    }

    internal static class LengthDelta
    {
        internal static float CalculateLengthDelta(PairLink source
            , PairLink target)
        {
            // Half the length difference, with source minus target as the sign.
            return (source.GetDistance() - target.GetDistance()) / 2f;
        }
    }

    internal static class ErrorCalculator
    {
        /// <summary>
        /// Sums the error for this chain and, through each branch's child chain, for the whole
        /// subtree below it. It also stores each offset, score and strength on the nodes, which
        /// DrawChain later reads for its colors.
        /// </summary>
        private static float ComputeChainError(JointChain path)
        {
            var pull = 0f;
            path.SetOffset(PositionDelta.CalculatePositionDelta(path.GetFirstChain(), path.GetSecondChain()));
            // Adds (1 + |offset|)^2 - 1, which is zero when the two positions match and grows
            // faster than linearly. An offset magnitude of 0.5 adds 1.25.
            if (path.IsSecondChainTerminal())
            {
                pull += Mathf.Pow(1f + path.GetOffset().magnitude, 2f)
                        - 1f;
            }
            foreach (var branch in path.GetSegments())
            {
                branch.SetScore(LengthDelta.CalculateLengthDelta(branch.GetFirstJoint(), branch.GetSecondJoint()));
                // Only constraints whose IsAligned is true get a fresh strength and add to the
                // error. The others keep whatever strength they last had.
                foreach (var segment in branch.GetLinks().Where(p => p.IsAligned()))
                {
                    segment.SetStrength(AngleDelta.CalculateAngleDelta(segment.GetFirstBone(), segment.GetSecondBone()));
                    // The strength is a fifth of the angle change, so doubling and squaring it
                    // gives (2 * deg / 5)^2. A 10 degree change gives strength 2 and adds 16.
                    pull += Mathf.Pow(segment.GetStrength() * 2f, 2f);
                }

                if (branch.IsSecondJointLeaf())
                {
                    // Same shape as the position term. A length score of 0.2, meaning a length
                    // difference of 0.4, adds 0.44.
                    pull += Mathf.Pow(1f + Mathf.Abs(branch.GetScore()), 2f)
                            - 1f;
                }

                pull += ComputeChainError(branch.GetChain());
            }

            return pull;
        }

        internal static float ComputeError(PairWalker cache)
        {
            // Squares the scaled total, so small errors shrink and large ones grow fast. A chain
            // error of 0.1 gives 1, and 0.5 gives 25.
            return Mathf.Pow(ComputeChainError(cache.GetLink()) * 10f, 2f);
        }
    }
}
