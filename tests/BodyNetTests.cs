/*
 * Tests how text parameters split into a name and a number, and how a plugin's buttons behave. The
 * first test builds Param instances whose regex captures a leading digit run and the rest of the
 * text. It runs them through NumberedMatch and AtomContext to check validity, the name, the value
 * range and when the parameter's index gets written. The second test checks that button labels
 * must be unique, that destroying an unknown label changes nothing, and that SetHighlight changes
 * state only once per direction.
 */
using System;
using System.Text.RegularExpressions;
using App.Text;
using Core;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class BodyNetTests
    {
        [Fact]
        public void DescriptionsSplitIntoNameAndNumberAndTheNumberSeedsOnlyAnUnsetIndex()
        {
            // An empty description gives a match that reports itself invalid.
            var empty = NumberedMatch.Create(new Param(string.Empty, null));
            var plain = new Param(StringResources.GetString1(), null);
            var unset = new Param("3", null);
            var preset = new Param("3", 7);
            var grouped = AtomContext.Create(new Param("3" + StringResources.GetString2(), null));

            Assert.False(empty.IsValid());
            var unmatched = NumberedMatch.Create(plain);
            // The expected result keeps the whole description as the name, with no value start,
            // and the index stays null.
            Assert.Equal((true, plain.Description(), (int?)null, (int?)null), (unmatched.IsValid(), unmatched.GetName(), unmatched.GetValueStart(), plain.Index()));
            var parsed = NumberedMatch.Create(unset);
            // "3" is captured as both ends of the value, and because the index was null it is set
            // to 3.
            Assert.Equal((Scene.Name(58), 3, 3, 3), (parsed.GetName(), parsed.GetValueStart(), parsed.GetValueEnd(), unset.Index()));
            var kept = NumberedMatch.Create(preset);
            // The index is already 7, so it is kept and becomes the value end, while the start
            // still comes from the text.
            Assert.Equal((3, 7, 7), (kept.GetValueStart(), kept.GetValueEnd(), preset.Index()));
            Assert.Equal((true, Scene.Name(58) + Scene.Name(61) + Scene.Name(2)), (grouped.HasGroup(), grouped.GetName()));
            Assert.False(AtomContext.Create(plain).HasGroup());
        }

        [Fact]
        public void ButtonLabelsAreUniqueUnknownOnesAreIgnoredAndHighlightingActsOnce()
        {
            var scene = new Scene();
            var bodyNet = scene.AddPlugin(scene.AddPerson(StringResources.GetString202()));
            var label = StringResources.GetString124();
            var button = bodyNet.AddButton(label, true, () => { });
            // These channels are chosen so that scaling each by two thirds gives exact floats:
            // 0.25, 0.5 and 0.625.
            button.buttonColor = new Color(0.375f, 0.75f, 0.9375f);

            Assert.Throws<ArgumentException>(() => bodyNet.AddButton(label, true, () => { }));
            var controls = bodyNet.Controls.Count;
            bodyNet.DestroyButton(StringResources.GetString125());
            Assert.Equal(controls, bodyNet.Controls.Count);

            // Calling it twice scales the colour only once and disables the button.
            button.SetHighlight(false).SetHighlight(false);
            Assert.Equal((false, 0.25f, 0.5f, 0.625f), (button.button.enabled, button.buttonColor.r, button.buttonColor.g, button.buttonColor.b));
            // Turning it back on twice restores the exact original colour.
            button.SetHighlight(true).SetHighlight(true);
            Assert.Equal((true, 0.375f, 0.75f, 0.9375f), (button.button.enabled, button.buttonColor.r, button.buttonColor.g, button.buttonColor.b));

            bodyNet.DestroyButton(label);
            Assert.DoesNotContain(button, bodyNet.Controls);
        }

        private class Param : ITextParam
        {
            /// <summary>
            /// Anchored at both ends: one named group takes the leading digits and the other takes
            /// everything after them.
            /// </summary>
            private static readonly Regex matcher = new Regex("^(?<" + Scene.Name(57) + ">\\d+)(?<" + Scene.Name(64) + ">.*)$");
            private readonly string description;
            /// <summary>
            /// Mutable, so the tests can see whether a match wrote the parsed number back through
            /// SetIndex.
            /// </summary>
            private int? index;

            internal Param(string description, int? index) { this.description = description; this.index = index; }

            public string Title() => Scene.Name(58);
            public string Description() => description;
            public int? Index() => index;
            public void SetIndex(int? value) => index = value;
            public Regex Matcher() => matcher;
        }
    }
}
