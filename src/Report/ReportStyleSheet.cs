/*
 * Parses CSS-like style text into rules whose values are already converted to UI Toolkit style
 * types, and applies those rules to a VisualElement tree by writing IStyle properties through
 * reflection. AddSource strips comments, cuts the text into blocks, collects :root variables, then
 * turns every other block into one Rule per comma-separated selector and marks the rule list
 * unsorted. Apply walks the tree, and ApplyTo sorts the rules lazily by specificity and then
 * insertion order, merges the matching declarations so that later ones win, and writes the result,
 * remembering each property's value from before its first write. State for each element lives in a
 * static ConditionalWeakTable. Pointer callbacks, registered on elements that pseudo-class rules
 * can reach, rerun ApplyTo when hover or active state changes. Rules added after Apply only reach
 * an element once it is applied or refreshed again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;
using ValheimDiscordRelay.Core;

namespace ValheimDiscordRelay.Report
{
    /// <summary>
    /// A small CSS-like cascade for the report UI Toolkit: selectors, properties and values that are parsed
    /// once, matched against the element tree when the styles are applied, and tracked so that a
    /// pseudo-state rule can be undone.
    /// </summary>
    internal sealed class ReportStyleSheet
    {
        /// <summary>
        /// Every parsed rule from every source. After sorting it runs by ascending specificity and
        /// then Order, so a later entry overrides an earlier one when ApplyTo merges declarations.
        /// </summary>
        private readonly List<Rule> _rules = new List<Rule>();
        /// <summary>
        /// Custom properties from :root blocks, keyed by their exact name including the leading
        /// dashes. They are shared across all sources, so a later source can use or redefine an
        /// earlier variable; rules already parsed keep the values that were resolved when they were
        /// read.
        /// </summary>
        private readonly Dictionary<string, string> _variables = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// False after AddSource appends rules. ApplyTo sorts once and sets it back, so the sort
        /// runs on the next application rather than once per added rule.
        /// </summary>
        private bool _sorted = true;

        /// <summary>
        /// Per-element state with weak keys, so an element dropped from the UI is not kept alive by
        /// this table. It is static and therefore shared by every sheet instance; ElementInfo.Owner
        /// records which sheet applied last.
        /// </summary>
        private static readonly ConditionalWeakTable<VisualElement, ElementInfo> Infos = new ConditionalWeakTable<VisualElement, ElementInfo>();
        /// <summary>
        /// Readable and writable IStyle properties keyed by their C# name, such as 'marginTop'.
        /// Parsing uses it to validate a name, and applying uses it to get and set the value.
        /// </summary>
        private static readonly Dictionary<string, PropertyInfo> StyleProperties = BuildPropertyTable();
        /// <summary>
        /// Invariant culture, so '1.5' parses the same under every system locale and line numbers
        /// are formatted without grouping.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Rules that have been parsed and can take part in the cascade.</summary>
        internal int RuleCount { get { return _rules.Count; } }

        #region Applying

        /// <summary>
        /// Applies the sheet to root first and then recursively to each descendant, parents before
        /// children; a null root does nothing. Selectors are matched by looking upward through
        /// parents, so the visiting order does not change which rules match.
        /// </summary>
        internal void Apply(VisualElement root)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ElementInfo.Apply", 2.0, "ElementInfo.Apply(root=" + root + ")");
            if (root == null)
            {
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ElementInfo.Apply:123", 2.0, "ElementInfo.Apply: returns (line 123) - inputs (root=" + root + ")");
                return;
            }

            ApplyTo(root);
            foreach (VisualElement child in root.Children())
            {
                Apply(child);
            }
        }

        /// <summary>Reapplies the style sheet to one element.</summary>
        internal void Refresh(VisualElement element)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ElementInfo.Refresh", 2.0, "ElementInfo.Refresh(element=" + element + ")");
            // Only this element is reapplied. Descendants whose selectors depend on it through a
            // '>' or descendant combinator keep their current styles until they are applied
            // themselves. Null does nothing.
            if (element != null)
            {
                ApplyTo(element);
            }
        }

        /// <summary>
        /// Computes the winning value of each style property for one element and writes it. It
        /// merges declarations from all matching rules in sorted order, puts back properties no
        /// rule sets any more, writes the current set, and registers pointer callbacks once a
        /// pseudo rule's selector matches. The callbacks call it again on every enter, leave, down,
        /// up and capture loss.
        /// </summary>
        private void ApplyTo(VisualElement element)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ElementInfo.ApplyTo", 2.0, "ElementInfo.ApplyTo(element=" + element + ")");
            ElementInfo info = GetInfo(element);
            // Owner is overwritten on every application, so the pointer callbacks rerun the
            // cascade of the sheet that applied last, not necessarily the one that registered
            // them.
            info.Owner = this;

            if (!_sorted)
            {
                // Ascending specificity, with Order breaking ties, so a more specific rule lands
                // later and overrides. List.Sort is not stable, so the Order tie-break is what
                // keeps source order among equal specificities. Example: '.row' (100) sorts before
                // '#list .row' (10100) even when it was added later.
                _rules.Sort(delegate (Rule a, Rule b)
                {
                    int bySpecificity = a.Selector.Specificity.CompareTo(b.Selector.Specificity);
                    { int r = (bySpecificity != 0 ? bySpecificity : a.Order.CompareTo(b.Order)); if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ElementInfo.ApplyTo:152", 2.0, "ElementInfo.ApplyTo: returns " + r + " (line 152)"); return r; }
                });
                _sorted = true;
            }

            // Maps property name to parsed value. Each matching rule overwrites earlier entries,
            // so for every property the last matching rule in sorted order wins.
            Dictionary<string, object> values = new Dictionary<string, object>();
            // Set when any structurally matching rule has a pseudo-class, even one that does not
            // hold right now, so that callbacks get registered and can later switch it on.
            bool hasPseudo = false;
            for (int i = 0; i < _rules.Count; i++)
            {
                Rule rule = _rules[i];
                Selector selector = rule.Selector;
                // Matching starts at the rightmost compound, which must describe this element
                // itself, and walks left through its ancestors.
                if (!MatchesFrom(selector, selector.Parts.Count - 1, element))
                {
                    continue;
                }
                if (rule.HasPseudo)
                {
                    hasPseudo = true;
                    // Pseudo-classes exist only on the last compound, because ParseSelector
                    // rejects them elsewhere, so only that part is checked against the element's
                    // current state.
                    if (!PseudosHold(selector.Parts[selector.Parts.Count - 1], element, info))
                    {
                        continue;
                    }
                }
                for (int j = 0; j < rule.Declarations.Count; j++)
                {
                    values[rule.Declarations[j].Property] = rule.Declarations[j].Value;
                }
            }

            // A property a pseudo rule changed while it matched, but that no longer
            // applies, is put back to what was recorded when it was first set.
            List<string> retired = null;
            // Applied holds every property this sheet wrote on earlier runs, not only pseudo ones,
            // so any property that has dropped out of values is gathered here. That happens when a
            // pseudo-class turns off, and also when, for example, a class is removed from the
            // element.
            foreach (string property in info.Applied)
            {
                if (!values.ContainsKey(property))
                {
                    // The list is created only when something is retired. The restores happen in a
                    // second loop because RestoreProperty removes entries from Applied, which
                    // cannot change while it is being enumerated.
                    if (retired == null)
                    {
                        retired = new List<string>();
                    }
                    retired.Add(property);
                }
            }
            if (retired != null)
            {
                foreach (string property in retired)
                {
                    RestoreProperty(element, info, property);
                }
            }

            foreach (KeyValuePair<string, object> kv in values)
            {
                try
                {
                    // The indexer throws for a name missing from the table. Names reach this point
                    // through ParseSingle, which only keeps names found in this same table.
                    PropertyInfo styleProperty = StyleProperties[kv.Key];
                    // The value from before the sheet is captured only on the first write, so
                    // later rules or state changes never overwrite what a restore returns to.
                    // Example: code set a red background and hover sets blue. Restore keeps red,
                    // and leaving hover puts red back.
                    if (!info.Restore.ContainsKey(kv.Key))
                    {
                        info.Restore[kv.Key] = styleProperty.GetValue(element.style, null);
                    }
                    // Any exception from the reflective get or set is caught here for this one
                    // property only.
                    styleProperty.SetValue(element.style, kv.Value, null);
                    info.Applied.Add(kv.Key);
                }
                catch (Exception e)
                {
                    // One property cannot take its value on this element; the rest of the sheet still applies.
                    if (RuleLog.IsOn()) RuleLog.Verbose("ReportStyleSheet.212: caught " + e.GetType().FullName + ": " + e.Message);
                    LogApplyFailure(kv.Key, e);
                }
            }

            // Callbacks are registered at most once per element. The HandlersAdded flag lives in
            // the shared Infos entry, so another sheet applying to the same element does not add a
            // second set.
            if (hasPseudo && !info.HandlersAdded)
            {
                AddStateHandlers(element, info);
            }
        }

        /// <summary>
        /// Writes back the value captured before the first write, then forgets the property in both
        /// Restore and Applied even when that write fails, so the next application starts fresh for
        /// it. If no value was captured, nothing is written, but the property is still forgotten.
        /// </summary>
        private static void RestoreProperty(VisualElement element, ElementInfo info, string property)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ElementInfo.RestoreProperty", 2.0, "ElementInfo.RestoreProperty(element=" + element + ", info=" + info + ", property=" + property + ")");
            try
            {
                object original;
                if (info.Restore.TryGetValue(property, out original))
                {
                    StyleProperties[property].SetValue(element.style, original, null);
                }
            }
            catch (Exception e)
            {
                if (RuleLog.IsOn()) RuleLog.Verbose("ReportStyleSheet.232: caught " + e.GetType().FullName + ": " + e.Message);
                LogApplyFailure(property, e);
            }
            info.Restore.Remove(property);
            info.Applied.Remove(property);
        }

        /// <summary>
        /// Static, so the 30-second window is shared by all sheets. It starts at zero, so the first
        /// failure is logged at once.
        /// </summary>
        private static float _nextApplyFailureLog;
        /// <summary>
        /// Warn sends the first 25 warnings after each reset in AddSource; the 25th carries a note
        /// that more are hidden.
        /// </summary>
        private const int MaxWarningsPerSource = 25;
        /// <summary>
        /// Reset at the start of each AddSource call and counted up by Warn, including the warnings
        /// past the limit.
        /// </summary>
        private int _warnings;

        /// <summary>
        /// Uses unscaled time, so the limit keeps working while the game's time scale is zero or
        /// changed.
        /// </summary>
        private static void LogApplyFailure(string property, Exception ex)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ElementInfo.LogApplyFailure", 2.0, "ElementInfo.LogApplyFailure(property=" + property + ", ex=" + ex + ")");
            // At most once every 30 seconds, not once per element: the cascade can hit the same
            // property on hundreds of report rows.
            float now = Time.unscaledTime;
            // Failures inside the window are dropped entirely, not counted, so the next message
            // does not say how many were skipped.
            if (now < _nextApplyFailureLog)
            {
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ElementInfo.LogApplyFailure:246", 2.0, "ElementInfo.LogApplyFailure: returns (line 246) - inputs (property=" + property + ", ex=" + ex + ")");
                return;
            }
            _nextApplyFailureLog = now + 30f;

            RelayDiagnostics.Warning("[Report] The style property '" + property + "' could not be applied: " + ex.Message);
        }

        #endregion

        #region Per-element bookkeeping

        /// <summary>
        /// Returns the state record for an element, creating and storing an empty one on first use.
        /// The same instance comes back afterwards while the element is alive, so callbacks that
        /// captured it see every update.
        /// </summary>
        private static ElementInfo GetInfo(VisualElement element)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ElementInfo.GetInfo", 2.0, "ElementInfo.GetInfo(element=" + element + ")");
            ElementInfo info;
            if (!Infos.TryGetValue(element, out info))
            {
                info = new ElementInfo();
                Infos.Add(element, info);
            }
            { ElementInfo r = info; if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ElementInfo.GetInfo:262", 2.0, "ElementInfo.GetInfo: returns " + r + " (line 262)"); return r; }
        }

        /// <summary>
        /// Mutable state for one element. Hover and Active are set only by the pointer callbacks.
        /// Restore maps a property name to its value from before this cascade first wrote it.
        /// Applied names the properties currently written, and RestoreProperty keeps it in step
        /// with Restore.
        /// </summary>
        private sealed class ElementInfo
        {
            public ReportStyleSheet Owner;
            public bool Hover;
            public bool Active;
            public bool HandlersAdded;
            public readonly Dictionary<string, object> Restore = new Dictionary<string, object>();
            public readonly HashSet<string> Applied = new HashSet<string>();
        }

        /// <summary>
        /// Registers five pointer callbacks that update Hover or Active and rerun the cascade for
        /// this one element. :disabled and :enabled need no callback, since they read
        /// enabledInHierarchy during each application. HandlersAdded is set before the callbacks
        /// are registered.
        /// </summary>
        private static void AddStateHandlers(VisualElement element, ElementInfo info)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ElementInfo.AddStateHandlers", 2.0, "ElementInfo.AddStateHandlers(element=" + element + ", info=" + info + ")");
            info.HandlersAdded = true;

            // Enter and leave events do not bubble up through parents, so every registered element
            // tracks its own hover state.
            element.RegisterCallback<PointerEnterEvent>(delegate (PointerEnterEvent evt)
            {
                info.Hover = true;
                info.Owner.ApplyTo(element);
            });
            element.RegisterCallback<PointerLeaveEvent>(delegate (PointerLeaveEvent evt)
            {
                info.Hover = false;
                info.Owner.ApplyTo(element);
            });
            // Because it is registered on the trickle-down path, a press on any descendant also
            // marks this element active, and the state is set before the target's own handlers
            // run.
            element.RegisterCallback<PointerDownEvent>(delegate (PointerDownEvent evt)
            {
                info.Active = true;
                info.Owner.ApplyTo(element);
            }, TrickleDown.TrickleDown);
            // Hover is taken from whether the release point lies inside the element's world-space
            // bounds rather than kept, so releasing outside the element ends with hover off.
            element.RegisterCallback<PointerUpEvent>(delegate (PointerUpEvent evt)
            {
                info.Active = false;
                info.Hover = element.worldBound.Contains(evt.position);
                info.Owner.ApplyTo(element);
            }, TrickleDown.TrickleDown);
            // Losing pointer capture also clears Active and leaves Hover as it was.
            element.RegisterCallback<PointerCaptureOutEvent>(delegate (PointerCaptureOutEvent evt)
            {
                info.Active = false;
                info.Owner.ApplyTo(element);
            });
        }

        #endregion

        #region Matching

        /// <summary>
        /// Checks one compound against one element. The type must equal the element's runtime class
        /// name exactly, with no namespace and no base classes; the id must equal the element's
        /// name; every class must be in its class list. A null Type or Id, as from '*' or '.x',
        /// matches anything. Pseudo-classes are not checked here. Example: 'Button' does not match
        /// a subclass of Button.
        /// </summary>
        private static bool MatchesCompound(Compound compound, VisualElement element)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ElementInfo.MatchesCompound", 2.0, "ElementInfo.MatchesCompound(compound=" + compound + ", element=" + element + ")");
            if (compound.Type != null && !string.Equals(element.GetType().Name, compound.Type, StringComparison.Ordinal))
            {
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ElementInfo.MatchesCompound:314", 2.0, "ElementInfo.MatchesCompound: returns false (line 314) - inputs (compound=" + compound + ", element=" + element + ")");
                return false;
            }
            if (compound.Id != null && !string.Equals(element.name, compound.Id, StringComparison.Ordinal))
            {
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ElementInfo.MatchesCompound:317", 2.0, "ElementInfo.MatchesCompound: returns false (line 317) - inputs (compound=" + compound + ", element=" + element + ")");
                return false;
            }
            for (int i = 0; i < compound.Classes.Count; i++)
            {
                if (!element.ClassListContains(compound.Classes[i]))
                {
                    if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ElementInfo.MatchesCompound:322", 2.0, "ElementInfo.MatchesCompound: returns false (line 322) - inputs (compound=" + compound + ", element=" + element + ")");
                    return false;
                }
            }
            { bool r = true; if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ElementInfo.MatchesCompound:325", 2.0, "ElementInfo.MatchesCompound: returns " + r + " (line 325) - inputs (compound=" + compound + ", element=" + element + ")"); return r; }
        }

        /// <summary>Whether the part of the selector that ends at the given index can match this element, following the parts to the left for as long as the combinators allow.</summary>
        private static bool MatchesFrom(Selector selector, int index, VisualElement element)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ElementInfo.MatchesFrom", 2.0, "ElementInfo.MatchesFrom(selector=" + selector + ", index=" + index + ", element=" + element + ")");
            if (!MatchesCompound(selector.Parts[index], element))
            {
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ElementInfo.MatchesFrom:333", 2.0, "ElementInfo.MatchesFrom: returns false (line 333) - inputs (selector=" + selector + ", index=" + index + ", element=" + element + ")");
                return false;
            }
            // Index 0 is the leftmost compound. Once it matches, the whole chain has matched.
            if (index == 0)
            {
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ElementInfo.MatchesFrom:336", 2.0, "ElementInfo.MatchesFrom: returns true (line 336) - inputs (selector=" + selector + ", index=" + index + ", element=" + element + ")");
                return true;
            }

            VisualElement parent = element.parent;
            // Combinators[k] joins Parts[k] and Parts[k+1], so the combinator to the left of this
            // part is at index - 1. A '>' requires the immediate parent to match.
            if (selector.Combinators[index - 1] == '>')
            {
                { bool r = (parent != null && MatchesFrom(selector, index - 1, parent)); if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ElementInfo.MatchesFrom:341", 2.0, "ElementInfo.MatchesFrom: returns " + r + " (line 341)"); return r; }
            }

            // Descendant combinator: each ancestor is tried in turn, and the first one that
            // matches the rest of the selector wins. Example: for 'A B C' on element C, the search
            // for B may pass several ancestors before it finds one with an A above it.
            while (parent != null)
            {
                if (MatchesFrom(selector, index - 1, parent))
                {
                    if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ElementInfo.MatchesFrom:346", 2.0, "ElementInfo.MatchesFrom: returns true (line 346) - inputs (selector=" + selector + ", index=" + index + ", element=" + element + ")");
                    return true;
                }
                parent = parent.parent;
            }
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ElementInfo.MatchesFrom:351", 2.0, "ElementInfo.MatchesFrom: returns false (line 351) - inputs (selector=" + selector + ", index=" + index + ", element=" + element + ")");
            return false;
        }

        /// <summary>Whether every pseudo-class of the compound holds for the element right now.</summary>
        private static bool PseudosHold(Compound compound, VisualElement element, ElementInfo info)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ElementInfo.PseudosHold", 2.0, "ElementInfo.PseudosHold(compound=" + compound + ", element=" + element + ", info=" + info + ")");
            // Every pseudo-class on the compound must hold, so ':hover:active' needs both. Names
            // are stored in lowercase by ParseSelector, and any other name returns false, though
            // parsed rules only ever carry the four handled here.
            for (int i = 0; i < compound.Pseudos.Count; i++)
            {
                switch (compound.Pseudos[i])
                {
                    case "hover":
                        if (!info.Hover)
                        {
                            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ElementInfo.PseudosHold:363", 2.0, "ElementInfo.PseudosHold: returns false (line 363) - inputs (compound=" + compound + ", element=" + element + ", info=" + info + ")");
                            return false;
                        }
                        break;
                    case "active":
                        if (!info.Active)
                        {
                            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ElementInfo.PseudosHold:368", 2.0, "ElementInfo.PseudosHold: returns false (line 368) - inputs (compound=" + compound + ", element=" + element + ", info=" + info + ")");
                            return false;
                        }
                        break;
                    // Disabled and enabled come from enabledInHierarchy, so an element under a
                    // disabled parent counts as disabled.
                    case "disabled":
                        if (element.enabledInHierarchy)
                        {
                            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ElementInfo.PseudosHold:373", 2.0, "ElementInfo.PseudosHold: returns false (line 373) - inputs (compound=" + compound + ", element=" + element + ", info=" + info + ")");
                            return false;
                        }
                        break;
                    case "enabled":
                        if (!element.enabledInHierarchy)
                        {
                            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ElementInfo.PseudosHold:378", 2.0, "ElementInfo.PseudosHold: returns false (line 378) - inputs (compound=" + compound + ", element=" + element + ", info=" + info + ")");
                            return false;
                        }
                        break;
                    default:
                        if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ElementInfo.PseudosHold:382", 2.0, "ElementInfo.PseudosHold: returns false (line 382) - inputs (compound=" + compound + ", element=" + element + ", info=" + info + ")");
                        return false;
                }
            }
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ElementInfo.PseudosHold:386", 2.0, "ElementInfo.PseudosHold: returns true (line 386) - inputs (compound=" + compound + ", element=" + element + ", info=" + info + ")");
            return true;
        }

        #endregion

        #region Parsing

        /// <summary>
        /// One selector with its declarations. A comma list becomes several Rules that share the
        /// same Declaration objects, each Rule with its own Order. HasPseudo mirrors whether the
        /// last compound has pseudo-classes.
        /// </summary>
        private sealed class Rule
        {
            public Selector Selector;
            public readonly List<Declaration> Declarations = new List<Declaration>();
            public int Order;
            public bool HasPseudo;
        }

        /// <summary>
        /// Compounds from left to right, with Combinators.Count equal to Parts.Count - 1; each
        /// combinator is ' ' for descendant or '&gt;' for child. Specificity weighs 10000 per id,
        /// 100 per class or pseudo-class, and 1 per type.
        /// </summary>
        private sealed class Selector
        {
            public readonly List<Compound> Parts = new List<Compound>();
            public readonly List<char> Combinators = new List<char>();
            public int Specificity;
        }

        /// <summary>
        /// One run of type, id, classes and pseudo-classes with no combinator inside. A null Type
        /// or Id means no constraint, and Pseudos holds lowercase names.
        /// </summary>
        private sealed class Compound
        {
            public string Type;
            public string Id;
            public readonly List<string> Classes = new List<string>();
            public readonly List<string> Pseudos = new List<string>();
        }

        /// <summary>
        /// A single longhand style property named by its IStyle name, with its value already
        /// converted to that property's type, for example 'marginTop' with a StyleLength.
        /// </summary>
        private sealed class Declaration
        {
            public string Property;
            public object Value;
        }

        /// <summary>Adds the parsed form of a whole CSS text to the cascade; everything else on the sheet is kept, and a later declaration of the same name wins over an earlier one.</summary>
        internal void AddSource(string text, string source)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.AddSource", 2.0, "ReportStyleSheet.AddSource(text=" + text + ", source=" + source + ")");
            // Null or empty text adds nothing and leaves the warning count and the sort flag as
            // they were.
            if (string.IsNullOrEmpty(text))
            {
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.AddSource:26", 2.0, "ReportStyleSheet.AddSource: returns (line 26) - inputs (text=" + text + ", source=" + source + ")");
                return;
            }

            // The warning limit counts per call, so each source gets its own 25.
            _warnings = 0;
            // Comments are blanked before splitting, so a brace or semicolon inside a comment
            // cannot start or end a block or a declaration.
            string css = StripComments(text);
            List<Block> blocks = SplitBlocks(css, source);

            // Variables first, from every :root in the file, so a rule above the :root block can still use one.
            foreach (Block block in blocks)
            {
                if (!IsRoot(block.Selector))
                {
                    continue;
                }
                List<int> lines;
                // Non-variable declarations in :root are ignored without a warning. The line list
                // is not needed here.
                foreach (KeyValuePair<string, string> kv in SplitDeclarations(block, out lines))
                {
                    if (kv.Key.StartsWith("--", StringComparison.Ordinal))
                    {
                        // A later definition of the same name replaces an earlier one, whether it
                        // comes from this file or from a previous source.
                        _variables[kv.Key] = kv.Value;
                    }
                }
            }

            foreach (Block block in blocks)
            {
                if (IsRoot(block.Selector))
                {
                    continue;
                }
                // Blocks whose head starts with '@' are skipped with a warning, and nothing in
                // their body is used.
                if (block.Selector.StartsWith("@", StringComparison.Ordinal))
                {
                    Warn(source, block.Line, "@rules are not supported; the block is skipped.");
                    continue;
                }

                // Declarations are parsed once per block and shared by every selector in its comma
                // list. A block with nothing valid adds no rules, and its selectors are not even
                // checked.
                List<Declaration> decls = ReadDeclarations(block, source);
                if (decls.Count == 0)
                {
                    continue;
                }

                // Splits on every comma, so '.a, .b' becomes two rules.
                string[] selectors = block.Selector.Split(',');
                foreach (string one in selectors)
                {
                    string complaint;
                    Selector selector = ParseSelector(one.Trim(), out complaint);
                    if (selector == null)
                    {
                        Warn(source, block.Line, "Selector '" + one.Trim() + "' skipped: " + complaint);
                        continue;
                    }
                    Rule rule = new Rule();
                    rule.Selector = selector;
                    rule.HasPseudo = selector.Parts[selector.Parts.Count - 1].Pseudos.Count > 0;
                    // _order only grows, across sources as well, so among equal specificities a
                    // rule from a later source, or from later in the same file, wins.
                    rule.Order = _order++;
                    rule.Declarations.AddRange(decls);
                    _rules.Add(rule);
                }
            }

            // Marks the list for sorting on the next ApplyTo. Elements already styled keep their
            // styles until they are applied again.
            _sorted = false;
        }

        /// <summary>
        /// Insertion counter that is never reset, giving each rule on this sheet a distinct Order.
        /// </summary>
        private int _order;

        /// <summary>
        /// True for ':root' in any letter case with surrounding whitespace. A list such as ':root,
        /// .a' is not treated as root.
        /// </summary>
        private static bool IsRoot(string selector)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.IsRoot", 2.0, "ReportStyleSheet.IsRoot(selector=" + selector + ")");
            { bool r = string.Equals(selector.Trim(), ":root", StringComparison.OrdinalIgnoreCase); if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.IsRoot:89", 2.0, "ReportStyleSheet.IsRoot: returns " + r + " (line 89)"); return r; }
        }

        #region Diagnostics

        /// <summary>
        /// Counts every call. The first 25 are sent, the 25th with a note that more are hidden, and
        /// the rest are only counted. Line is 1-based, because callers add 1 to CountLines.
        /// </summary>
        private void Warn(string source, int line, string message)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.Warn", 2.0, "ReportStyleSheet.Warn(source=" + source + ", line=" + line + ", message=" + message + ")");
            _warnings++;
            if (_warnings > MaxWarningsPerSource)
            {
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.Warn:98", 2.0, "ReportStyleSheet.Warn: returns (line 98) - inputs (source=" + source + ", line=" + line + ", message=" + message + ")");
                return;
            }
            string more = _warnings == MaxWarningsPerSource ? " (further warnings for this file are not shown)" : string.Empty;
            RelayDiagnostics.Warning("[Report] Style sheet " + source + ", line " + line.ToString(Inv) + ": " + message + more);
        }

        /// <summary>Replaces comments with blanks, keeping its positions so that a warning can point at the right line.</summary>
        private static string StripComments(string text)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.StripComments", 2.0, "ReportStyleSheet.StripComments(text=" + text + ")");
            StringBuilder sb = new StringBuilder(text.Length);
            int i = 0;
            while (i < text.Length)
            {
                if (i + 1 < text.Length && text[i] == '/' && text[i + 1] == '*')
                {
                    int end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    int stop = end < 0 ? text.Length : end + 2;
                    for (int j = i; j < stop; j++)
                    {
                        sb.Append(text[j] == '\n' ? '\n' : ' ');
                    }
                    i = stop;
                    continue;
                }
                sb.Append(text[i]);
                i++;
            }
            string r = sb.ToString(); if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.StripComments:130", 2.0, "ReportStyleSheet.StripComments: returns " + r + " (line 130)"); return r;
        }

        /// <summary>
        /// Counts '\n' in the first upTo characters; callers add 1 to get a 1-based line. An upTo
        /// past the end of the text is clamped by the second loop condition.
        /// </summary>
        private static int CountLines(string text, int upTo)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.CountLines", 2.0, "ReportStyleSheet.CountLines(text=" + text + ", upTo=" + upTo + ")");
            int count = 0;
            for (int i = 0; i < upTo && i < text.Length; i++)
            {
                if (text[i] == '\n')
                {
                    count++;
                }
            }
            { int r = count; if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.CountLines:143", 2.0, "ReportStyleSheet.CountLines: returns " + r + " (line 143)"); return r; }
        }

        #endregion

        /// <summary>
        /// Cuts the text into head { body } pairs by plain search. Each block runs from the first
        /// '{' after the previous block to the next '}', so a body cannot contain braces. Trailing
        /// text with no '{' is dropped silently, while a '{' without a later '}' warns and stops.
        /// </summary>
        private List<Block> SplitBlocks(string text, string source)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.SplitBlocks", 2.0, "ReportStyleSheet.SplitBlocks(text=" + text + ", source=" + source + ")");
            List<Block> blocks = new List<Block>();
            int i = 0;
            while (i < text.Length)
            {
                int open = text.IndexOf('{', i);
                if (open < 0)
                {
                    break;
                }
                int close = text.IndexOf('}', open + 1);
                if (close < 0)
                {
                    Warn(source, 1 + CountLines(text, open), "A '{' is never closed; the rest of the file is ignored.");
                    break;
                }
                string head = text.Substring(i, open - i);
                // headStart skips leading whitespace, so the reported line is that of the selector
                // text, not of the newline after the previous '}'. Example: for '}\n\n.a {' the
                // head is '\n\n.a ', and headStart points at '.', two lines further down.
                int headStart = i + (head.Length - head.TrimStart().Length);
                Block block = new Block();
                block.Selector = head.Trim();
                block.Body = text.Substring(open + 1, close - open - 1);
                block.Line = 1 + CountLines(text, headStart);
                // BodyLine is the line of the first character after '{'. SplitDeclarations adds
                // body-relative line counts to it.
                block.BodyLine = 1 + CountLines(text, open + 1);
                blocks.Add(block);
                i = close + 1;
            }
            { List<Block> r = blocks; if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.SplitBlocks:178", 2.0, "ReportStyleSheet.SplitBlocks: returns " + r + " (line 178)"); return r; }
        }

        /// <summary>
        /// Raw text of one block: the trimmed selector head and the untrimmed body, with the
        /// 1-based lines of the head and of the body start for warnings.
        /// </summary>
        private struct Block
        {
            public string Selector;
            public string Body;
            public int Line;
            public int BodyLine;
        }

        /// <summary>
        /// Splits a body on ';' into name/value pairs, with a parallel list holding each piece's
        /// 1-based line. A piece with no colon, or with the colon first, becomes an entry with an
        /// empty name that carries the trimmed text, so ReadDeclarations can warn about it. Blank
        /// pieces, such as the one after the last ';', are dropped.
        /// </summary>
        private static List<KeyValuePair<string, string>> SplitDeclarations(Block block, out List<int> lines)
        {
            List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
            lines = new List<int>();
            int offset = 0;
            foreach (string piece in block.Body.Split(';'))
            {
                // Lines are counted from the body start to the first character of the piece, which
                // sits right after the previous ';'.
                int at = block.BodyLine + CountLines(block.Body, offset);
                // The + 1 steps over the ';' that Split consumed.
                offset += piece.Length + 1;

                int colon = piece.IndexOf(':');
                if (colon <= 0)
                {
                    if (piece.Trim().Length > 0)
                    {
                        result.Add(new KeyValuePair<string, string>(string.Empty, piece.Trim()));
                        lines.Add(at);
                    }
                    continue;
                }
                // The first colon splits name from value, so a value may contain further colons.
                // Property names are lowercased; variable names keep their case, since var()
                // looks them up case-sensitively. Values keep their case here.
                string name = piece.Substring(0, colon).Trim();
                name = name.StartsWith("--", StringComparison.Ordinal) ? name : name.ToLowerInvariant();
                string value = piece.Substring(colon + 1).Trim();
                result.Add(new KeyValuePair<string, string>(name, value));
                lines.Add(at);
            }
            { List<KeyValuePair<string, string>> r = result; if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.SplitBlocks:211", 2.0, "ReportStyleSheet.SplitBlocks: returns " + r + " (line 211)"); return r; }
        }

        /// <summary>
        /// Turns a block body into typed longhand declarations and warns, with the piece's line,
        /// for each one skipped: non-declarations, variable definitions outside :root, unresolved
        /// var(), and names or values that ParseDeclaration rejects. A skipped declaration does not
        /// affect the rest of the block.
        /// </summary>
        private List<Declaration> ReadDeclarations(Block block, string source)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ReadDeclarations", 2.0, "ReportStyleSheet.ReadDeclarations(block=" + block + ", source=" + source + ")");
            List<Declaration> result = new List<Declaration>();
            List<int> lines;
            List<KeyValuePair<string, string>> pieces = SplitDeclarations(block, out lines);
            for (int i = 0; i < pieces.Count; i++)
            {
                string name = pieces[i].Key;
                string value = pieces[i].Value;
                int at = lines[i];

                if (name.Length == 0)
                {
                    Warn(source, at, "'" + value + "' is not a declaration (name: value) and is skipped.");
                    continue;
                }
                if (name.StartsWith("--", StringComparison.Ordinal))
                {
                    Warn(source, at, "Variables can only be defined inside :root { }; '" + name + "' is skipped.");
                    continue;
                }

                // Variables are substituted before parsing, so the value is typed against its
                // substituted text. Variables defined in a later source are not seen here.
                string resolved = ResolveVariables(value);
                if (resolved == null)
                {
                    Warn(source, at, "'" + name + "': unknown variable or broken var() in '" + value + "'.");
                    continue;
                }

                string problem;
                if (!ParseDeclaration(name, resolved, result, out problem))
                {
                    Warn(source, at, "'" + name + ": " + value + "' skipped: " + problem);
                }
            }
            { List<Declaration> r = result; if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ReadDeclarations:252", 2.0, "ReportStyleSheet.ReadDeclarations: returns " + r + " (line 252)"); return r; }
        }

        /// <summary>Replaces var(--name) and var(--name, fallback), repeating until nothing changes; null when a variable has no value.</summary>
        private string ResolveVariables(string value)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ResolveVariables", 2.0, "ReportStyleSheet.ResolveVariables(value=" + value + ")");
            // Eight passes at most, with one var() replaced in each pass.
            for (int guard = 0; guard < 8; guard++)
            {
                int at = value.IndexOf("var(", StringComparison.Ordinal);
                if (at < 0)
                {
                    string r = value; if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ResolveVariables:263", 2.0, "ReportStyleSheet.ResolveVariables: returns " + r + " (line 263)"); return r;
                }
                int depth = 0;
                int close = -1;
                // The scan starts at the '(' of 'var(', so depth reaches 1 there and the matching
                // ')' is found even when a fallback holds its own parentheses, as in 'var(--c,
                // rgb(1, 2, 3))'.
                for (int i = at + 3; i < value.Length; i++)
                {
                    if (value[i] == '(')
                    {
                        depth++;
                    }
                    else if (value[i] == ')')
                    {
                        depth--;
                        if (depth == 0)
                        {
                            close = i;
                            break;
                        }
                    }
                }
                // A var( with no matching ')' makes the whole value unresolvable.
                if (close < 0)
                {
                    if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ResolveVariables:286", 2.0, "ReportStyleSheet.ResolveVariables: returns null (line 286) - inputs (value=" + value + ")"); return null;
                }
                string inner = value.Substring(at + 4, close - at - 4);
                string fallback = null;
                string name = inner;
                // Only the first comma splits, so the fallback may hold commas. For 'var(--c,
                // rgb(1, 2, 3))' the name is '--c' and the fallback is 'rgb(1, 2, 3)'.
                int comma = inner.IndexOf(',');
                if (comma >= 0)
                {
                    name = inner.Substring(0, comma);
                    fallback = inner.Substring(comma + 1).Trim();
                }
                string replacement;
                // A defined variable wins over the fallback. The fallback is used only when the
                // name is not in _variables, and any var() inside it is resolved on a later pass.
                if (!_variables.TryGetValue(name.Trim(), out replacement))
                {
                    replacement = fallback;
                }
                if (replacement == null)
                {
                    if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ResolveVariables:304", 2.0, "ReportStyleSheet.ResolveVariables: returns null (line 304) - inputs (value=" + value + ")"); return null;
                }
                // Only the leftmost var() is replaced per pass, and the result is searched again
                // on the next pass, so a variable whose value holds another var() also resolves.
                // The pass limit stops a self-reference such as "--a: var(--a)", which ends as
                // null; a value left without var() after the last pass is resolved.
                value = value.Substring(0, at) + replacement + value.Substring(close + 1);
            }
            if (value.IndexOf("var(", StringComparison.Ordinal) < 0)
            {
                return value;
            }
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ResolveVariables:310", 2.0, "ReportStyleSheet.ResolveVariables: returns null (line 310) - inputs (value=" + value + ")"); return null;
        }

        #region Selectors

        /// <summary>
        /// Letters and digits of any script, plus '-' and '_'. No escapes are recognised.
        /// </summary>
        private static bool IsIdentChar(char c)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.IsIdentChar", 2.0, "ReportStyleSheet.IsIdentChar(c=" + c + ")");
            { bool r = char.IsLetterOrDigit(c) || c == '-' || c == '_'; if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.IsIdentChar:318", 2.0, "ReportStyleSheet.IsIdentChar: returns " + r + " (line 318)"); return r; }
        }

        /// <summary>
        /// Reads one selector, with no commas, into compounds joined by combinators, and returns
        /// null with a reason for any unsupported syntax. It also computes Specificity. Example:
        /// 'Label.title:hover' gives one compound with type 'Label', class 'title' and pseudo
        /// 'hover', for a specificity of 201.
        /// </summary>
        private static Selector ParseSelector(string text, out string problem)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ParseSelector", 2.0, "ReportStyleSheet.ParseSelector(text=" + text + ")");
            problem = null;
            Selector result = new Selector();
            int i = 0;
            int length = text.Length;
            char pendingCombinator = '\0';

            while (i < length)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    // Leading whitespace is ignored because no compound exists yet. Whitespace
                    // after '>' leaves the '>' pending, so 'a > b', 'a>b' and 'a  b' all parse.
                    if (pendingCombinator == '\0' && result.Parts.Count > 0)
                    {
                        pendingCombinator = ' ';
                    }
                    i++;
                    continue;
                }
                // A '>' overrides a pending space, so 'a >b' uses the child combinator. A leading
                // '>' stays pending and is then dropped, because Combinators only gets an entry
                // once a compound already exists.
                if (c == '>')
                {
                    pendingCombinator = '>';
                    i++;
                    continue;
                }

                Compound part = new Compound();
                int start = i;
                // A compound ends at whitespace or '>', so its pieces must be written without
                // spaces, as in 'Button.primary'.
                while (i < length && !char.IsWhiteSpace(text[i]) && text[i] != '>')
                {
                    char ch = text[i];
                    // '*' is skipped and adds no constraint, so '*' alone yields a compound that
                    // matches every element, and '*.a' is the same as '.a'.
                    if (ch == '*')
                    {
                        i++;
                        continue;
                    }
                    if (ch == '.' || ch == '#' || ch == ':')
                    {
                        i++;
                        int nameStart = i;
                        while (i < length && IsIdentChar(text[i]))
                        {
                            i++;
                        }
                        // Each of '.', '#' and ':' needs a name right after it. A later '#' in the
                        // same compound replaces an earlier id.
                        string name = text.Substring(nameStart, i - nameStart);
                        if (name.Length == 0)
                        {
                            problem = "a name is missing after '" + ch + "'.";
                            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ParseSelector:374", 2.0, "ReportStyleSheet.ParseSelector: returns null (line 374) - inputs (text=" + text + ")"); return null;
                        }
                        if (ch == '.')
                        {
                            part.Classes.Add(name);
                        }
                        else if (ch == '#')
                        {
                            part.Id = name;
                        }
                        else
                        {
                            // Pseudo names are case-insensitive and stored in lowercase. Only the
                            // four that PseudosHold evaluates are accepted.
                            string lower = name.ToLowerInvariant();
                            if (lower != "hover" && lower != "active" && lower != "disabled" && lower != "enabled")
                            {
                                problem = "the pseudo-class ':" + name + "' is not supported (use :hover, :active, :disabled or :enabled).";
                                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ParseSelector:391", 2.0, "ReportStyleSheet.ParseSelector: returns null (line 391) - inputs (text=" + text + ")"); return null;
                            }
                            part.Pseudos.Add(lower);
                        }
                        continue;
                    }
                    // A type name is accepted only at the very start of a compound, so '*Label' is
                    // rejected with "unexpected 'L'".
                    if (IsIdentChar(ch) && i == start)
                    {
                        int nameStart = i;
                        while (i < length && IsIdentChar(text[i]))
                        {
                            i++;
                        }
                        part.Type = text.Substring(nameStart, i - nameStart);
                        continue;
                    }
                    // Anything else, such as '[' or '+', rejects the whole selector.
                    problem = "unexpected '" + ch + "'.";
                    if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ParseSelector:409", 2.0, "ReportStyleSheet.ParseSelector: returns null (line 409) - inputs (text=" + text + ")"); return null;
                }

                if (result.Parts.Count > 0)
                {
                    result.Combinators.Add(pendingCombinator == '\0' ? ' ' : pendingCombinator);
                }
                result.Parts.Add(part);
                pendingCombinator = '\0';
            }

            if (result.Parts.Count == 0)
            {
                problem = "it is empty.";
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ParseSelector:423", 2.0, "ReportStyleSheet.ParseSelector: returns null (line 423) - inputs (text=" + text + ")"); return null;
            }
            // A trailing '>' is still pending after the loop. A trailing space leaves ' ' pending,
            // which is ignored.
            if (pendingCombinator == '>')
            {
                problem = "it ends with '>'.";
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ParseSelector:429", 2.0, "ReportStyleSheet.ParseSelector: returns null (line 429) - inputs (text=" + text + ")"); return null;
            }
            // Pseudo-classes are allowed only on the last compound, because ApplyTo checks them
            // only on the element being styled.
            for (int index = 0; index < result.Parts.Count - 1; index++)
            {
                if (result.Parts[index].Pseudos.Count > 0)
                {
                    problem = "pseudo-classes are only supported on the last part of a selector.";
                    if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ParseSelector:437", 2.0, "ReportStyleSheet.ParseSelector: returns null (line 437) - inputs (text=" + text + ")"); return null;
                }
            }

            // '*' adds nothing to the score. Example: '#list > .row:hover' scores 10000 + 200 =
            // 10200, and 'Label' scores 1.
            int specificity = 0;
            foreach (Compound part in result.Parts)
            {
                if (part.Id != null)
                {
                    specificity += 10000;
                }
                specificity += (part.Classes.Count + part.Pseudos.Count) * 100;
                if (part.Type != null)
                {
                    specificity += 1;
                }
            }
            result.Specificity = specificity;
            { Selector r = result; if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ParseSelector:454", 2.0, "ReportStyleSheet.ParseSelector: returns " + r + " (line 454)"); return r; }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Runs once, in the static initializer. The names come straight from the IStyle interface,
        /// so CSS names reach them through MapName. The ordinal comparer keeps 'marginTop' and
        /// 'margintop' distinct.
        /// </summary>
        private static Dictionary<string, PropertyInfo> BuildPropertyTable()
        {
            Dictionary<string, PropertyInfo> table = new Dictionary<string, PropertyInfo>(StringComparer.Ordinal);
            foreach (PropertyInfo property in typeof(IStyle).GetProperties())
            {
                if (property.CanRead && property.CanWrite)
                {
                    table[property.Name] = property;
                }
            }
            { Dictionary<string, PropertyInfo> r = table; if (RuleLog.IsOn()) KydlCore.Common.ModLog.Verbose("ReportStyleSheet.BuildPropertyTable: returns " + r + " (line 29)"); return r; }
        }

        /// <summary>The style property name for a kebab-case CSS name, with the one spelled out that does not follow the pattern.</summary>
        private static string MapName(string cssName)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.MapName", 2.0, "ReportStyleSheet.MapName(cssName=" + cssName + ")");
            if (cssName == "-unity-font-style")
            {
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.MapName:37", 2.0, "ReportStyleSheet.MapName: returns \"unityFontStyleAndWeight\" (line 37) - inputs (cssName=" + cssName + ")"); return "unityFontStyleAndWeight";
            }
            // Leading dashes are dropped, and every later dash uppercases the next character:
            // '-unity-text-align' becomes 'unityTextAlign' and 'border-top-width' becomes
            // 'borderTopWidth'. The result is not checked here; ParseSingle reports a name missing
            // from the table as unknown.
            string trimmed = cssName.TrimStart('-');
            StringBuilder sb = new StringBuilder(trimmed.Length);
            bool upper = false;
            foreach (char c in trimmed)
            {
                if (c == '-')
                {
                    upper = true;
                    continue;
                }
                sb.Append(upper ? char.ToUpperInvariant(c) : c);
                upper = false;
            }
            string r = sb.ToString(); if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.MapName:56", 2.0, "ReportStyleSheet.MapName: returns " + r + " (line 56)"); return r;
        }

        /// <summary>
        /// Shorthands for the four box sides expand into four longhands, and every other name maps
        /// to one IStyle property. Only the exact lowercase names listed here are expanded, which
        /// works because SplitDeclarations lowercases property names.
        /// </summary>
        private bool ParseDeclaration(string name, string value, List<Declaration> output, out string problem)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ParseDeclaration", 2.0, "ReportStyleSheet.ParseDeclaration(name=" + name + ", value=" + value + ", output=" + output + ")");
            switch (name)
            {
                case "margin":
                    { bool r = ExpandBox(new[] { "marginTop", "marginRight", "marginBottom", "marginLeft" }, value, output, out problem); if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ParseDeclaration:65", 2.0, "ReportStyleSheet.ParseDeclaration: returns " + r + " (line 65)"); return r; }
                case "padding":
                    { bool r = ExpandBox(new[] { "paddingTop", "paddingRight", "paddingBottom", "paddingLeft" }, value, output, out problem); if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ParseDeclaration:68", 2.0, "ReportStyleSheet.ParseDeclaration: returns " + r + " (line 68)"); return r; }
                case "border-width":
                    { bool r = ExpandBox(new[] { "borderTopWidth", "borderRightWidth", "borderBottomWidth", "borderLeftWidth" }, value, output, out problem); if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ParseDeclaration:71", 2.0, "ReportStyleSheet.ParseDeclaration: returns " + r + " (line 71)"); return r; }
                case "border-color":
                    { bool r = ExpandBox(new[] { "borderTopColor", "borderRightColor", "borderBottomColor", "borderLeftColor" }, value, output, out problem); if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ParseDeclaration:74", 2.0, "ReportStyleSheet.ParseDeclaration: returns " + r + " (line 74)"); return r; }
                // Corners follow CSS order: top-left, top-right, bottom-right, bottom-left. With
                // two or three values, the second value therefore goes to both top-right and
                // bottom-left.
                case "border-radius":
                    { bool r = ExpandBox(new[] { "borderTopLeftRadius", "borderTopRightRadius", "borderBottomRightRadius", "borderBottomLeftRadius" }, value, output, out problem); if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ParseDeclaration:77", 2.0, "ReportStyleSheet.ParseDeclaration: returns " + r + " (line 77)"); return r; }
            }
            { bool r = ParseSingle(MapName(name), value, output, out problem); if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ParseDeclaration:80", 2.0, "ReportStyleSheet.ParseDeclaration: returns " + r + " (line 80)"); return r; }
        }

        /// <summary>
        /// Applies the CSS box shorthand rules: one value for all sides, two for vertical and
        /// horizontal, three for top, horizontal and bottom, four clockwise from the top. Example:
        /// '4px 8px' gives top 4, right 8, bottom 4 and left 8. All four are parsed into a scratch
        /// list first, so output only grows when every side succeeds.
        /// </summary>
        private bool ExpandBox(string[] properties, string value, List<Declaration> output, out string problem)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ExpandBox", 2.0, "ReportStyleSheet.ExpandBox(properties=" + properties + ", value=" + value + ", output=" + output + ")");
            List<string> tokens = Tokenize(value);
            problem = null;
            // Zero tokens happens for an empty value, such as 'margin:'.
            if (tokens.Count < 1 || tokens.Count > 4)
            {
                problem = "expected one to four values.";
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ExpandBox:94", 2.0, "ReportStyleSheet.ExpandBox: returns false (line 94) - inputs (properties=" + properties + ", value=" + value + ", output=" + output + ")"); return false;
            }
            string top = tokens[0];
            string right = tokens.Count > 1 ? tokens[1] : top;
            string bottom = tokens.Count > 2 ? tokens[2] : top;
            string left = tokens.Count > 3 ? tokens[3] : right;
            string[] values = { top, right, bottom, left };
            List<Declaration> made = new List<Declaration>();
            for (int i = 0; i < 4; i++)
            {
                if (!ParseSingle(properties[i], values[i], made, out problem))
                {
                    if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ExpandBox:107", 2.0, "ReportStyleSheet.ExpandBox: returns false (line 107) - inputs (properties=" + properties + ", value=" + value + ", output=" + output + ")"); return false;
                }
            }
            output.AddRange(made);
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ExpandBox:111", 2.0, "ReportStyleSheet.ExpandBox: returns true (line 111) - inputs (properties=" + properties + ", value=" + value + ", output=" + output + ")"); return true;
        }

        /// <summary>
        /// Validates the IStyle name and converts the text to that property's declared type. On
        /// failure output is unchanged and problem is set. Example: 'flex-grow' maps to 'flexGrow',
        /// a StyleFloat, so '2' is stored as StyleFloat(2).
        /// </summary>
        private bool ParseSingle(string property, string value, List<Declaration> output, out string problem)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ParseSingle", 2.0, "ReportStyleSheet.ParseSingle(property=" + property + ", value=" + value + ", output=" + output + ")");
            problem = null;
            PropertyInfo info;
            if (!StyleProperties.TryGetValue(property, out info))
            {
                problem = "unknown property.";
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ParseSingle:123", 2.0, "ReportStyleSheet.ParseSingle: returns false (line 123) - inputs (property=" + property + ", value=" + value + ", output=" + output + ")"); return false;
            }
            // Null from ParseValue means the text did not fit the type. Every successful branch
            // returns a wrapped value, which is never null.
            object parsed = ParseValue(info.PropertyType, value);
            if (parsed == null)
            {
                problem = "the value is not valid for this property.";
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ParseSingle:130", 2.0, "ReportStyleSheet.ParseSingle: returns false (line 130) - inputs (property=" + property + ", value=" + value + ", output=" + output + ")"); return false;
            }
            Declaration declaration = new Declaration();
            declaration.Property = property;
            declaration.Value = parsed;
            output.Add(declaration);
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ParseSingle:137", 2.0, "ReportStyleSheet.ParseSingle: returns true (line 137) - inputs (property=" + property + ", value=" + value + ", output=" + output + ")"); return true;
        }

        /// <summary>
        /// Splits on whitespace outside parentheses, so 'rgb(1, 2, 3) red' yields two tokens. An
        /// unmatched ')' drives depth below zero, and whitespace still splits there.
        /// </summary>
        private static List<string> Tokenize(string value)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.Tokenize", 2.0, "ReportStyleSheet.Tokenize(value=" + value + ")");
            List<string> result = new List<string>();
            StringBuilder current = new StringBuilder();
            int depth = 0;
            foreach (char c in value)
            {
                if (c == '(')
                {
                    depth++;
                }
                else if (c == ')')
                {
                    depth--;
                }
                if (char.IsWhiteSpace(c) && depth <= 0)
                {
                    if (current.Length > 0)
                    {
                        result.Add(current.ToString());
                        current.Length = 0;
                    }
                    continue;
                }
                current.Append(c);
            }
            if (current.Length > 0)
            {
                result.Add(current.ToString());
            }
            { List<string> r = result; if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.Tokenize:172", 2.0, "ReportStyleSheet.Tokenize: returns " + r + " (line 172)"); return r; }
        }

        #endregion

        #region Values

        /// <summary>
        /// Converts text to the style wrapper type that a property declares, and returns null when
        /// the text does not fit; any exception during conversion also ends as null. 'initial', in
        /// any case, works for every type through that type's StyleKeyword constructor. Colors are
        /// parsed from the original text, while lengths, floats and enums use the lowercase text.
        /// </summary>
        private static object ParseValue(Type styleType, string value)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ParseValue", 2.0, "ReportStyleSheet.ParseValue(styleType=" + styleType + ", value=" + value + ")");
            value = value.Trim();
            string lower = value.ToLowerInvariant();

            try
            {
                if (lower == "initial")
                {
                    { object r = Activator.CreateInstance(styleType, StyleKeyword.Initial); if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ParseValue:185", 2.0, "ReportStyleSheet.ParseValue: returns " + r + " (line 185)"); return r; }
                }

                if (styleType == typeof(StyleColor))
                {
                    Color color;
                    object r = TryParseColor(value, out color) ? (object)new StyleColor(color) : null; if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ParseValue:190", 2.0, "ReportStyleSheet.ParseValue: returns " + r + " (line 190)"); return r;
                }
                if (styleType == typeof(StyleLength))
                {
                    // auto and none are keyword states of StyleLength, not lengths.
                    if (lower == "auto")
                    {
                        { StyleLength r = new StyleLength(StyleKeyword.Auto); if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ParseValue:196", 2.0, "ReportStyleSheet.ParseValue: returns " + r + " (line 196)"); return r; }
                    }
                    if (lower == "none")
                    {
                        { StyleLength r = new StyleLength(StyleKeyword.None); if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ParseValue:199", 2.0, "ReportStyleSheet.ParseValue: returns " + r + " (line 199)"); return r; }
                    }
                    Length length;
                    object r2 = TryParseLength(lower, out length) ? (object)new StyleLength(length) : null; if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ParseValue:202", 2.0, "ReportStyleSheet.ParseValue: returns " + r2 + " (line 202)"); return r2;
                }
                if (styleType == typeof(StyleFloat))
                {
                    float number;
                    // A 'px' suffix is accepted on plain numbers too, so 'flex-grow: 2px' becomes
                    // 2. A percent value fails here.
                    object r = TryParseNumber(lower.EndsWith("px", StringComparison.Ordinal) ? lower.Substring(0, lower.Length - 2) : lower, out number) ? (object)new StyleFloat(number) : null; if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ParseValue:211", 2.0, "ReportStyleSheet.ParseValue: returns " + r + " (line 211)"); return r;
                }
                if (styleType == typeof(StyleFontDefinition))
                {
                    // Font names must be accepted by ReportFonts.IsKeyword. For an accepted name
                    // whose font ReportFonts.Get returns as null, the result is StyleKeyword.Null
                    // rather than a failure.
                    if (!ReportFonts.IsKeyword(lower))
                    {
                        { object r = null; if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ParseValue:219", 2.0, "ReportStyleSheet.ParseValue: returns null (line 219) - inputs (styleType=" + styleType + ", value=" + value + ")"); return r; }
                    }
                    Font font = ReportFonts.Get(lower);
                    return font != null ? (object)new StyleFontDefinition(FontDefinition.FromFont(font)) : new StyleFontDefinition(StyleKeyword.Null);
                }
                if (styleType.IsGenericType && styleType.GetGenericTypeDefinition() == typeof(StyleEnum<>))
                {
                    Type enumType = styleType.GetGenericArguments()[0];
                    // CSS names come in kebab-case; the enum members do not, so both are compared
                    // with the separators removed.
                    string wanted = lower.Replace("-", string.Empty);
                    foreach (string member in Enum.GetNames(enumType))
                    {
                        // Case and dashes are ignored, so 'flex-start' matches FlexStart and
                        // 'space-between' matches SpaceBetween. A value that matches no member
                        // falls through to the null at the end.
                        if (string.Equals(member, wanted, StringComparison.OrdinalIgnoreCase))
                        {
                            { object r = Activator.CreateInstance(styleType, Enum.Parse(enumType, member)); if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ParseValue:235", 2.0, "ReportStyleSheet.ParseValue: returns " + r + " (line 235)"); return r; }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The value does not fit this property; null is returned below.
                if (RuleLog.IsOn()) RuleLog.Verbose("ReportStyleSheet.Values.238: caught " + e.GetType().FullName + ": " + e.Message);
            }
            { object r = null; if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.ParseValue:244", 2.0, "ReportStyleSheet.ParseValue: returns null (line 244) - inputs (styleType=" + styleType + ", value=" + value + ")"); return r; }
        }

        /// <summary>
        /// Invariant culture with NumberStyles.Float accepts a sign, decimals and exponents, such
        /// as '-1.5' or '1e2', but not thousands separators. Text with a unit still attached fails.
        /// </summary>
        private static bool TryParseNumber(string text, out float number)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.TryParseNumber", 2.0, "ReportStyleSheet.TryParseNumber(text=" + text + ")");
            { bool r = float.TryParse(text, NumberStyles.Float, Inv, out number); if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.TryParseNumber:250", 2.0, "ReportStyleSheet.TryParseNumber: returns " + r + " (line 250)"); return r; }
        }

        /// <summary>
        /// Accepts 'N%' as a percentage and 'N' or 'Npx' as pixels; any other unit, such as 'em',
        /// fails. The input is already lowercase, so 'PX' works too.
        /// </summary>
        private static bool TryParseLength(string lower, out Length length)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.TryParseLength", 2.0, "ReportStyleSheet.TryParseLength(lower=" + lower + ")");
            length = default(Length);
            float number;
            if (lower.EndsWith("%", StringComparison.Ordinal))
            {
                if (!TryParseNumber(lower.Substring(0, lower.Length - 1), out number))
                {
                    if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.TryParseLength:262", 2.0, "ReportStyleSheet.TryParseLength: returns false (line 262) - inputs (lower=" + lower + ")"); return false;
                }
                length = new Length(number, LengthUnit.Percent);
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.TryParseLength:265", 2.0, "ReportStyleSheet.TryParseLength: returns true (line 265) - inputs (lower=" + lower + ")"); return true;
            }
            if (!TryParseNumber(lower.EndsWith("px", StringComparison.Ordinal) ? lower.Substring(0, lower.Length - 2) : lower, out number))
            {
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.TryParseLength:270", 2.0, "ReportStyleSheet.TryParseLength: returns false (line 270) - inputs (lower=" + lower + ")"); return false;
            }
            length = new Length(number, LengthUnit.Pixel);
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.TryParseLength:273", 2.0, "ReportStyleSheet.TryParseLength: returns true (line 273) - inputs (lower=" + lower + ")"); return true;
        }

        /// <summary>
        /// Handles rgb() and rgba() itself, and passes every other form, such as '#rrggbb' or a
        /// color name, to ColorUtility.TryParseHtmlString as lowercase text.
        /// </summary>
        private static bool TryParseColor(string text, out Color color)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.TryParseColor", 2.0, "ReportStyleSheet.TryParseColor(text=" + text + ")");
            color = Color.clear;
            string trimmed = text.Trim().ToLowerInvariant();

            // The 'rgb' prefix also covers 'rgba', and both accept three or four parts.
            if (trimmed.StartsWith("rgb", StringComparison.Ordinal))
            {
                int open = trimmed.IndexOf('(');
                int close = trimmed.LastIndexOf(')');
                // close < open also rejects a ')' that comes before the '('.
                if (open < 0 || close < open)
                {
                    if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.TryParseColor:288", 2.0, "ReportStyleSheet.TryParseColor: returns false (line 288) - inputs (text=" + text + ")"); return false;
                }
                // Comma, space and '/' all separate parts, so 'rgb(255, 0, 0)', 'rgb(255 0 0 /
                // 50%)' and 'rgba(255,0,0,0.5)' parse alike.
                string[] parts = trimmed.Substring(open + 1, close - open - 1).Split(new[] { ',', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 3 && parts.Length != 4)
                {
                    if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.TryParseColor:294", 2.0, "ReportStyleSheet.TryParseColor: returns false (line 294) - inputs (text=" + text + ")"); return false;
                }
                float red, green, blue, alpha = 1f;
                if (!TryParseNumber(parts[0], out red) || !TryParseNumber(parts[1], out green) || !TryParseNumber(parts[2], out blue))
                {
                    if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.TryParseColor:300", 2.0, "ReportStyleSheet.TryParseColor: returns false (line 300) - inputs (text=" + text + ")"); return false;
                }
                if (parts.Length == 4)
                {
                    string alphaText = parts[3];
                    bool percent = alphaText.EndsWith("%", StringComparison.Ordinal);
                    // Alpha is given from 0 to 1, or as a percentage that is divided by 100, so
                    // '50%' becomes 0.5.
                    if (!TryParseNumber(percent ? alphaText.Substring(0, alphaText.Length - 1) : alphaText, out alpha))
                    {
                        if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.TryParseColor:308", 2.0, "ReportStyleSheet.TryParseColor: returns false (line 308) - inputs (text=" + text + ")"); return false;
                    }
                    if (percent)
                    {
                        alpha /= 100f;
                    }
                }
                // Channels run from 0 to 255 and are clamped after scaling, so 300 becomes 1 and
                // -5 becomes 0. Example: rgb(255, 128, 0) gives (1, about 0.502, 0, 1). A percent
                // channel such as '50%' fails to parse.
                color = new Color(Mathf.Clamp01(red / 255f), Mathf.Clamp01(green / 255f), Mathf.Clamp01(blue / 255f), Mathf.Clamp01(alpha));
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.TryParseColor:315", 2.0, "ReportStyleSheet.TryParseColor: returns true (line 315) - inputs (text=" + text + ")"); return true;
            }
            { bool r = ColorUtility.TryParseHtmlString(trimmed, out color); if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ReportStyleSheet.TryParseColor:318", 2.0, "ReportStyleSheet.TryParseColor: returns " + r + " (line 318)"); return r; }
        }

        #endregion

        #endregion
    }
}
