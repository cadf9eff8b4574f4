/*
 * Runs as a scene plugin that hands its Unity lifecycle to a feature host and gives those features
 * helpers to build and remove UI controls. The constructor subscribes to a global error event
 * whose handler stops coroutines and disables the plugin. Init then runs setup through ErrorGuard,
 * which records match data, sets the shared instance index and activates the host. Update,
 * FixedUpdate, OnEnable and OnDisable forward to the host, and OnDestroy disposes it, drops the
 * cached atom and buttons, frees the skeleton material and unsubscribes the handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using App.Text;
using Core;
using Limbs;
using UnityEngine;
using UnityEngine.UI;

namespace BRAMETO.BodyNet
{
    public class BodyNet : MVRScript, ITextParam
    {
        private readonly FeatureHost controller = new StatusFeature();
        /// <summary>
        /// Buttons are keyed by their label, so each label can be registered only once;
        /// DestroyButton and DestroyButtons remove buttons through this map.
        /// </summary>
        private readonly IDictionary<string, UIDynamicButton> buttonCache = new Dictionary<string, UIDynamicButton>();
        private readonly SkeletonDrawer skeletonDrawer = new SkeletonDrawer();
        private Atom m_SelectedAtom;

        /// <summary>
        /// Static, so every instance of this plugin in the process shares one index; it stays null
        /// until InitData sets it.
        /// </summary>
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
            // Searches again only when nothing is cached or the cached atom was destroyed. It
            // takes the first atom of the matching type whose character selector is female, and
            // the result stays null if none qualifies.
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
            // The plugin name must contain '_', because the text before the first one keys the
            // entry in the manager's JSON. With no underscore, IndexOf returns -1 and Substring
            // throws.
            var prefix = name.Substring(0, name.IndexOf('_'));
            var jsonEntry = manager.GetJSON()[StringResources.GetString59()][prefix]
                .Value;
            return this.TrimAtSeparator(jsonEntry);
        }

        internal string TrimAtSeparator(string f)
        {
            var index = f.IndexOf(StringResources.GetString5());
            // Returns empty when the separator is absent (-1) or starts the string (0); for
            // example, a separator at index 4 yields the first four characters.
            if (index <= 0) return string.Empty;
            return f.Substring(0, index);
        }

        public BodyNet()
        {
            // Subscribing in the constructor means errors raised during Init already disable the
            // plugin; destroy removes the subscription again.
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
            // Sets both the stored toggle value and the component's enabled flag to false so the
            // two agree.
            enabledJSON.val = enabled = false;
        }

        private static readonly Regex cachedDataRegex = new Regex(StringResources.GetString60());

        private void InitData()
        {
            var data = NumberedMatch.Create(this);
            ErrorGuard.CurrentInfo = data;
            // Only an instance that finds the index null or below 1 sets it; later instances keep
            // the existing value.
            if (GetInstanceIndex() == null || GetInstanceIndex() < 1)
                SetInstanceIndex(data.GetValueStart());
            controller.Activate(this);
        }

        private static bool IsFemale(Atom atom)
        {
            var geometry = atom.GetComponentInChildren<DAZCharacterSelector>();
            // An atom without a character selector counts as not female.
            if (geometry == null)
                return false;
            return geometry.gender == DAZCharacterSelector.Gender.Female;
        }

        public UIDynamic CreateHeader(string val
            , bool rightSide = false)
        {
            var controlsCreator = CreateSpacer(rightSide);
            // The spacer is given a height of 40, then a bold 28-point text label is attached to
            // its GameObject.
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
            // Dictionary.Add throws ArgumentException for a label already in the cache, after the
            // button has been created.
            buttonCache.Add(label, result);
            return result;
        }

        public void DestroyButton(string label)
        {
            if (buttonCache.ContainsKey(label))
            {
                RemoveButton(buttonCache[label]);
                buttonCache.Remove(label);
            }
        }

        public void DestroyButtons()
        {
            foreach (var button in buttonCache)
                RemoveButton(button.Value);
            // The cache is cleared after the loop, which avoids changing the dictionary while it
            // is being enumerated.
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
            // Features are started once per frame here, while FixedUpdate drives their update once
            // per physics step.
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
            controller.DisposeFeatures();
            m_SelectedAtom = null;
            DestroyButtons();
            skeletonDrawer.DestroyMaterial();
            ErrorGuard.errorHandlers -= onBodyNetException;
        }
    }
}
