/*
 * Shows a ship's stats as an editable grid of label/value pairs, with a text value for every stat
 * key held in a dictionary that outlives the UI rows. Build creates the panel, header and row
 * container, then queues a deferred render; RenderRows fits 1 to 4 pairs per row to the panel
 * width and rebuilds every row from the stored values. The Load methods reset every catalog key to
 * empty, fill what they can, and either push the text into live input fields or queue a render.
 * SerializeToJson first pulls edited text back from the inputs, then writes only non-empty catalog
 * keys. Call Build before any Load, because Build resets the values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Key/value grid form for GM ship stats in the entity inspector.
    /// </summary>
    public sealed class GmEntityStatsTablePanel
    {
        /// <summary>
        /// RenderRows divides the usable width by MinWidthPerStatPair to get the column count; the
        /// other sizes keep header cells, row cells, spacers and fillers the same so their columns
        /// line up.
        /// </summary>
        private const float MinWidthPerStatPair = 280f;
        private const float RowHeight = 28f;
        private const float HeaderHeight = 28f;
        private const float TitleHeight = 22f;
        private const float ColSpacing = 6f;
        private const float PairSpacing = 14f;
        private const float NameColFlex = 1.2f;
        private const float ValueColFlex = 0.7f;
        private const float MinNameColWidth = 70f;
        private const float MinValueColWidth = 60f;

        /// <summary>
        /// Current text for each stat, and the only store that survives a row rebuild. Keys ignore
        /// case, so a JSON key "MASS" overwrites "mass".
        /// </summary>
        private readonly Dictionary<string, string> _values =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Input fields of the rows now on screen, keyed by stat key. RenderRows clears and refills
        /// it, and it stays empty until the first render.
        /// </summary>
        private readonly Dictionary<string, TMP_InputField> _inputs =
            new Dictionary<string, TMP_InputField>(StringComparer.OrdinalIgnoreCase);

        private RectTransform _panelRt;
        /// <summary>
        /// Left plus right padding of the panel's vertical layout, which is 8 as set in Build;
        /// RenderRows subtracts it from the panel width.
        /// </summary>
        private float _panelHorizontalPadding;
        /// <summary>
        /// Build sets its OnDimensionsChanged to OnPanelResized, and QueueRenderRows defers renders
        /// through its RunNextFrame.
        /// </summary>
        private GmEntityStatsTableLayoutDriver _layoutDriver;
        private GameObject _listContent;
        private GameObject _headerRow;
        /// <summary>
        /// Usable width at the last render; -1 means no render has happened yet, or EnsureRendered
        /// has reset it.
        /// </summary>
        private float _lastLayoutWidth = -1f;
        private int _lastColumnsPerRow = 1;
        /// <summary>
        /// These two merge several render requests into one deferred call, and remember whether any
        /// of those requests was forced.
        /// </summary>
        private bool _renderRowsPending;
        private bool _pendingRenderForce;

        /// <summary>
        /// Creates the panel under parent, with a header row and a row container stacked inside it
        /// in that order; the content size fitters let the height follow the number of rows.
        /// </summary>
        public void Build(Transform parent)
        {
            var panelGo = new GameObject("StatsTablePanel",
                typeof(RectTransform),
                typeof(Image),
                typeof(VerticalLayoutGroup),
                typeof(LayoutElement),
                typeof(ContentSizeFitter));
            panelGo.transform.SetParent(parent, false);
            _panelRt = panelGo.GetComponent<RectTransform>();
            panelGo.GetComponent<Image>().color = Win11WindowChrome.PanelBackgroundColor;
            UIPanelBackground.Attach(panelGo, UIPanelBackground.PanelRole.Active);
            var panelLe = panelGo.GetComponent<LayoutElement>();
            // Flexible width lets a parent layout stretch the panel, so its rect width, which
            // RenderRows reads, follows the available form width.
            panelLe.flexibleWidth = 1f;
            var panelCsf = panelGo.GetComponent<ContentSizeFitter>();
            panelCsf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var panelLayout = panelGo.GetComponent<VerticalLayoutGroup>();
            panelLayout.spacing = 2f;
            panelLayout.padding = new RectOffset(4, 4, 8, 4);
            // Caches 4 + 4 = 8 so RenderRows can turn the panel width into the width the rows
            // actually get.
            _panelHorizontalPadding = panelLayout.padding.left + panelLayout.padding.right;
            panelLayout.childControlWidth = true;
            panelLayout.childForceExpandWidth = true;
            panelLayout.childControlHeight = true;
            panelLayout.childForceExpandHeight = false;

            // The driver is created before the first QueueRenderRows, so that render is deferred
            // instead of running before layout has given the panel a width.
            _layoutDriver = panelGo.AddComponent<GmEntityStatsTableLayoutDriver>();
            _layoutDriver.OnDimensionsChanged = OnPanelResized;

            // The header is added before the row container, so the vertical layout places it on
            // top.
            _headerRow = CreateHeaderRow(panelGo.transform);

            _listContent = new GameObject("StatsRows",
                typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement),
                typeof(ContentSizeFitter));
            _listContent.transform.SetParent(panelGo.transform, false);
            var listLe = _listContent.GetComponent<LayoutElement>();
            listLe.flexibleWidth = 1f;
            var listCsf = _listContent.GetComponent<ContentSizeFitter>();
            listCsf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var listLayout = _listContent.GetComponent<VerticalLayoutGroup>();
            listLayout.spacing = 2f;
            listLayout.padding = new RectOffset(0, 0, 2, 2);
            listLayout.childControlHeight = true;
            listLayout.childForceExpandHeight = false;
            listLayout.childControlWidth = true;
            listLayout.childForceExpandWidth = true;

            // Gives every catalog key an entry so value lookups and ApplyValuesToInputs find one;
            // this also wipes anything loaded before Build.
            foreach (var stat in StatCatalog)
            {
                _values[stat.Key] = string.Empty;
            }

            // Forced so the first pass builds rows even if the width check would otherwise skip
            // it.
            QueueRenderRows(force: true);
        }

        /// <summary>
        /// A blank dna string clears the table through LoadFromJson; any other string is turned
        /// into a preview snapshot and its Stats are loaded.
        /// </summary>
        public void LoadFromDna(string dna)
        {
            if (string.IsNullOrWhiteSpace(dna))
            {
                LoadFromJson(string.Empty);
                return;
            }

            var snapshot = ShipProfileSnapshot.BuildForBlueprintPreview(dna);
            LoadFromShipStats(snapshot.Stats);
        }

        /// <summary>Populate stat rows from a live ship aggregate.</summary>
        public void LoadFromShipStats(ShipAggregateStats stats)
        {
            // Every catalog key is blanked first, so a stat this method does not set, or one
            // skipped as NaN or infinite, shows empty and not a stale value.
            foreach (var stat in StatCatalog)
            {
                _values[stat.Key] = string.Empty;
            }

            // A null aggregate leaves the table fully blank but still refreshes the UI.
            if (stats == null)
            {
                ApplyLoadedValues();
                return;
            }

            SetStat("mass", stats.Mass);
            SetStat("thrust", stats.Thrust);
            SetStat("maxSpeed", stats.MaxSpeed);
            SetStat("structureMax", stats.Structure);
            SetStat("structure", stats.CurrentStructure);
            SetStat("shieldMax", stats.Shield);
            SetStat("shield", stats.CurrentShield);
            SetStat("resPem", stats.ResPem);
            SetStat("resKinetic", stats.ResKinetic);
            SetStat("resHeat", stats.ResHeat);
            SetStat("maxEnergy", stats.EnergyCapacity);
            SetStat("currentEnergy", stats.CurrentEnergy);
            SetStat("energyGeneration", stats.EnergyGen);
            // Passive drain is used when it is positive, and the general drain otherwise; for
            // example passive 0 and drain 2.5 give "2.5".
            SetStat("energyConsumption", stats.PassiveEnergyDrain > 0f ? stats.PassiveEnergyDrain : stats.EnergyDrain);
            SetStat("radiationCapacity", stats.RadiationCapacity);
            SetStat("storageMax", stats.StorageCapacity);
            SetStat("harvestRate", stats.HarvestSpeed);
            SetStat("thermalCapacity", stats.Thermal_Capacity);
            SetStat("currentHeat", stats.Current_Heat);
            SetStat("heatGenerationRate", stats.Heat_Generation_Passive);
            SetStat("activeHeatRate", stats.Active_Heat_Generation_Rate);
            SetStat("coolingCapacityRate", stats.Cooling_Capacity_Rate);

            // Values land in the existing inputs, or in the first render if no rows exist yet.
            ApplyLoadedValues();
        }

        /// <summary>
        /// Accepts a flat JSON object; each property's text is stored under its own name, whether
        /// or not that name is in the catalog.
        /// </summary>
        public void LoadFromJson(string json)
        {
            foreach (var stat in StatCatalog)
            {
                _values[stat.Key] = string.Empty;
            }

            // JsonDocument.Parse throws on bad JSON before any property is stored, so malformed
            // input leaves every value blank.
            if (!string.IsNullOrWhiteSpace(json))
            {
                try
                {
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var property in doc.RootElement.EnumerateObject())
                        {
                            // Numbers keep their source text, so 1.50 stays "1.50"; true and false
                            // become "1" and "0"; null, arrays and objects keep their raw JSON
                            // text.
                            string raw = property.Value.ValueKind switch
                            {
                                JsonValueKind.String => property.Value.GetString() ?? string.Empty,
                                JsonValueKind.Number => property.Value.GetRawText(),
                                JsonValueKind.True => "1",
                                JsonValueKind.False => "0",
                                _ => property.Value.GetRawText(),
                            };

                            _values[property.Name] = raw;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The failure is logged and swallowed; the blanked values are still applied
                    // below.
                    Debug.LogWarning($"[GmEntityStatsTablePanel] Failed to parse stats JSON: {ex.Message}");
                }
            }

            // This runs on every path, including blank or failed input, so the grid always
            // reflects the reset.
            ApplyLoadedValues();
        }

        /// <summary>
        /// With no inputs, the rows have never been rendered, and a forced render reads _values
        /// when it builds them; otherwise only the text of the live fields changes and no rows are
        /// rebuilt.
        /// </summary>
        private void ApplyLoadedValues()
        {
            if (_inputs.Count == 0)
            {
                QueueRenderRows(force: true);
                return;
            }

            ApplyValuesToInputs();
        }

        /// <summary>
        /// Writes a float as invariant text with at most four decimals and no trailing zeros, so
        /// 12.345678 becomes "12.3457", 5 becomes "5" and 0.00001 becomes "0".
        /// </summary>
        private void SetStat(string key, float value)
        {
            // NaN and infinity are skipped, which leaves the key at whatever the caller reset it
            // to.
            if (float.IsNaN(value) || float.IsInfinity(value))
                return;
            _values[key] = value.ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns a JSON object of the non-empty catalog stats, or an empty string when there are
        /// none.
        /// </summary>
        public string SerializeToJson()
        {
            // Edits typed into the fields live only in the inputs until they are copied back here.
            ReadInputsIntoValues();

            var root = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var stat in StatCatalog)
            {
                // Only catalog keys are written, so extra keys kept from LoadFromJson are dropped;
                // blank values are left out.
                if (!_values.TryGetValue(stat.Key, out var raw) || string.IsNullOrWhiteSpace(raw))
                    continue;

                // Text that parses as an invariant number is written as a JSON number, so "12.5"
                // becomes 12.5 and "1e3" becomes 1000; text such as "1,5" stays a trimmed JSON
                // string.
                if (TryParseNumber(raw, out var number))
                    root[stat.Key] = number;
                else
                    root[stat.Key] = raw.Trim();
            }

            // An empty result gives an empty string, not "{}".
            return root.Count == 0
                ? string.Empty
                : JsonSerializer.Serialize(root);
        }

        /// <summary>
        /// Resize callback from the layout driver. It ignores changes of less than 4 units from the
        /// stored width and queues a non-forced render otherwise; RenderRows then decides for
        /// itself whether the layout really changed.
        /// </summary>
        private void OnPanelResized()
        {
            if (_panelRt == null)
                return;

            if (Mathf.Abs(_panelRt.rect.width - _lastLayoutWidth) < 4f)
                return;

            QueueRenderRows(force: false);
        }

        /// <summary>
        /// With no driver, Build has not run, so it renders at once, and RenderRows returns early
        /// because the containers are null. Otherwise it queues at most one deferred render at a
        /// time.
        /// </summary>
        private void QueueRenderRows(bool force)
        {
            if (_layoutDriver == null)
            {
                RenderRows(force);
                return;
            }

            // ORing means one forced request among several merged ones makes the single deferred
            // render forced.
            _pendingRenderForce |= force;
            if (_renderRowsPending)
                return;

            _renderRowsPending = true;
            _layoutDriver.RunNextFrame(() =>
            {
                // The flags are cleared before rendering, so a request made during or after this
                // render schedules a new pass instead of being lost.
                _renderRowsPending = false;
                var forceNext = _pendingRenderForce;
                _pendingRenderForce = false;
                RenderRows(forceNext);
            });
        }

        /// <summary>Call after the panel is parented and shown so the grid spans the form width.</summary>
        public void EnsureRendered()
        {
            // Clearing the pending flag lets a new callback be queued even when one is already
            // outstanding, so a forced render follows this call; the earlier callback can still
            // run as well.
            _renderRowsPending = false;
            _pendingRenderForce = false;
            _lastLayoutWidth = -1f;
            QueueRenderRows(force: true);
        }

        /// <summary>
        /// Rebuilds the header and every stat row for the current width, keeping the values across
        /// the rebuild.
        /// </summary>
        private void RenderRows(bool force)
        {
            if (_listContent == null || _panelRt == null)
                return;

            // For example, a panel 900 wide gives 892 usable; the floor of 1 keeps the division
            // below positive before layout has run.
            float usableWidth = Mathf.Max(1f, _panelRt.rect.width - _panelHorizontalPadding);
            int totalStats = Mathf.Max(1, StatCatalog.Length);
            // 892 / 280 rounds down to 3 columns; narrow or unset widths clamp to 1, and the top
            // is 4 or the catalog size if that is smaller. For example, 1400 gives 4.97, which
            // becomes 4.
            int columnsPerRow = Mathf.Clamp(
                Mathf.FloorToInt(usableWidth / MinWidthPerStatPair),
                1,
                Mathf.Min(4, totalStats));

            // A non-forced render is skipped when neither the usable width nor the column count
            // has changed.
            if (!force && Mathf.Approximately(usableWidth, _lastLayoutWidth)
                       && columnsPerRow == _lastColumnsPerRow)
                return;

            // Edits are saved to _values before the old inputs are destroyed below.
            if (_inputs.Count > 0)
                ReadInputsIntoValues();

            _lastLayoutWidth = usableWidth;
            _lastColumnsPerRow = columnsPerRow;

            _inputs.Clear();
            for (int i = _listContent.transform.childCount - 1; i >= 0; i--)
            {
                var child = _listContent.transform.GetChild(i);
                // Destroy only takes effect at the end of the frame, so detaching first takes the
                // old rows out of the layout and out of childCount right away.
                child.SetParent(null, false);
                UnityEngine.Object.Destroy(child.gameObject);
            }

            // The header is rebuilt with the same column count as the rows, so both share one set
            // of column widths.
            if (_headerRow != null)
                UpdateHeaderLayout(columnsPerRow);

            int index = 0;
            while (index < StatCatalog.Length)
            {
                // Fills rows in catalog order; with 22 stats and 3 columns that makes seven full
                // rows and a last row holding one pair.
                int pairsOnRow = Math.Min(columnsPerRow, StatCatalog.Length - index);
                var rowGo = CreateStatRow(_listContent.transform);

                for (int p = 0; p < pairsOnRow; p++)
                {
                    // The fixed spacer between pairs is left out before the first pair, the same
                    // way the header does it.
                    if (p > 0)
                        PlaceColumnSpacer(rowGo.transform, PairSpacing);

                    var stat = StatCatalog[index + p];
                    // A missing key yields null, and the call below turns it into an empty string.
                    _values.TryGetValue(stat.Key, out var storedValue);

                    AddStatNameColumn(rowGo.transform, stat, MinNameColWidth, NameColFlex);
                    AddStatValueColumn(rowGo.transform, stat, storedValue ?? string.Empty,
                        MinValueColWidth, ValueColFlex);
                }

                // Pads a short last row with a spacer and two filler cells for each missing pair,
                // so its flexible widths divide the row like a full one and stay under the header
                // columns.
                for (int p = pairsOnRow; p < columnsPerRow; p++)
                {
                    PlaceColumnSpacer(rowGo.transform, PairSpacing);
                    PlaceEmptyGridColumn(rowGo.transform, MinNameColWidth, NameColFlex);
                    PlaceEmptyGridColumn(rowGo.transform, MinValueColWidth, ValueColFlex);
                }

                index += pairsOnRow;
            }

            // Writes the stored text into the new inputs once more, after every row exists.
            ApplyValuesToInputs();
            // Marks the list and panel for rebuild so the content size fitters recalculate heights
            // for the new row count.
            LayoutRebuilder.MarkLayoutForRebuild(_listContent.GetComponent<RectTransform>());
            if (_panelRt != null)
                LayoutRebuilder.MarkLayoutForRebuild(_panelRt);
        }

        /// <summary>
        /// Replaces the header cells with one "Stat"/"Value" pair per column, using the same
        /// spacers, minimum widths and flex weights as the stat rows.
        /// </summary>
        private void UpdateHeaderLayout(int columnsPerRow)
        {
            if (_headerRow == null)
                return;

            for (int i = _headerRow.transform.childCount - 1; i >= 0; i--)
            {
                var child = _headerRow.transform.GetChild(i);
                child.SetParent(null, false);
                UnityEngine.Object.Destroy(child.gameObject);
            }

            // The loop must match the pair loop in RenderRows, or the header columns stop lining
            // up with the value columns.
            for (int p = 0; p < columnsPerRow; p++)
            {
                if (p > 0)
                    PlaceColumnSpacer(_headerRow.transform, PairSpacing);

                PlaceHeaderCell(_headerRow.transform, "Stat", MinNameColWidth, NameColFlex);
                PlaceHeaderCell(_headerRow.transform, "Value", MinValueColWidth, ValueColFlex);
            }
        }

        /// <summary>
        /// Setting preferred equal to minimum means extra row width is shared out by flex weight
        /// alone; per pair the name cell gets 1.2/1.9, about 63%, and the value cell about 37%,
        /// while spacers with weight 0 stay fixed.
        /// </summary>
        private static void ApplyFlexColumnWidth(LayoutElement le, float minWidth, float flexWeight)
        {
            le.minWidth = minWidth;
            le.preferredWidth = minWidth;
            le.flexibleWidth = flexWeight;
        }

        /// <summary>
        /// The LayoutElement is created here so SetLayoutHeight finds it and does not have to add
        /// one.
        /// </summary>
        private static GameObject CreateHeaderRow(Transform parent)
        {
            var rowGo = new GameObject("StatsHeader",
                typeof(RectTransform),
                typeof(HorizontalLayoutGroup),
                typeof(Image),
                typeof(LayoutElement));
            rowGo.transform.SetParent(parent, false);
            // It uses the same horizontal padding and spacing as the stat rows, so cells start at
            // the same x.
            SetLayoutHeight(rowGo, HeaderHeight);
            rowGo.GetComponent<Image>().color = new Color(0.16f, 0.18f, 0.22f, 1f);
            var rowLayout = rowGo.GetComponent<HorizontalLayoutGroup>();
            rowLayout.spacing = ColSpacing;
            rowLayout.padding = new RectOffset(4, 4, 0, 0);
            rowLayout.childAlignment = TextAnchor.MiddleLeft;
            rowLayout.childControlWidth = true;
            rowLayout.childForceExpandWidth = true;
            rowLayout.childControlHeight = true;
            rowLayout.childForceExpandHeight = false;
            return rowGo;
        }

        /// <summary>
        /// Builds one bold, centred, single-line header label that shortens with an ellipsis when
        /// its column is too narrow.
        /// </summary>
        private static void PlaceHeaderCell(Transform parent, string text, float minWidth, float flexWeight)
        {
            var tmp = ServiceUIHelper.CreateText(parent, text, 12, Color.white);
            tmp.fontStyle = FontStyles.Bold;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.overflowMode = TextOverflowModes.Ellipsis;
            // With raycasts off, the label does not catch pointer events.
            tmp.raycastTarget = false;

            // Height is the 22-unit cell height inside the 28-unit header, and force-expand height
            // is off.
            var le = tmp.gameObject.AddComponent<LayoutElement>();
            ApplyFlexColumnWidth(le, minWidth, flexWeight);
            le.minHeight = TitleHeight;
            le.preferredHeight = TitleHeight;
        }

        /// <summary>
        /// Builds one horizontal row, 28 units tall, that stretches to the container width; pairs
        /// are added by the caller.
        /// </summary>
        private static GameObject CreateStatRow(Transform parent)
        {
            var rowGo = new GameObject("StatsRow",
                typeof(RectTransform),
                typeof(HorizontalLayoutGroup),
                typeof(Image));
            rowGo.transform.SetParent(parent, false);
            rowGo.GetComponent<Image>().color = new Color(0.12f, 0.13f, 0.16f, 0.55f);
            // The LayoutElement is added here because it is not among the components the row is
            // created with.
            var rowLe = rowGo.AddComponent<LayoutElement>();
            rowLe.minHeight = RowHeight;
            rowLe.preferredHeight = RowHeight;
            rowLe.flexibleWidth = 1f;

            var rowLayout = rowGo.GetComponent<HorizontalLayoutGroup>();
            rowLayout.spacing = ColSpacing;
            rowLayout.padding = new RectOffset(4, 4, 2, 2);
            rowLayout.childAlignment = TextAnchor.MiddleLeft;
            rowLayout.childControlWidth = true;
            rowLayout.childForceExpandWidth = true;
            rowLayout.childControlHeight = true;
            rowLayout.childForceExpandHeight = false;
            return rowGo;
        }

        /// <summary>
        /// A fixed-width gap between stat pairs; a flexible width of 0 keeps it out of the
        /// extra-width split.
        /// </summary>
        private static void PlaceColumnSpacer(Transform parent, float width)
        {
            var go = new GameObject("ColSpacer", typeof(RectTransform), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            var le = go.GetComponent<LayoutElement>();
            le.minWidth = width;
            le.preferredWidth = width;
            le.flexibleWidth = 0f;
            le.minHeight = TitleHeight;
            le.preferredHeight = TitleHeight;
        }

        /// <summary>Placeholder cell so short rows match header column widths.</summary>
        private static void PlaceEmptyGridColumn(Transform parent, float minWidth, float flexWeight)
        {
            var go = new GameObject("GridFiller", typeof(RectTransform), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            var le = go.GetComponent<LayoutElement>();
            // Empty cells take the same minimum and weight as real cells, so they claim the same
            // share of the row.
            ApplyFlexColumnWidth(le, minWidth, flexWeight);
            le.minHeight = TitleHeight;
            le.preferredHeight = TitleHeight;
        }

        /// <summary>
        /// Label cell showing the stat's display text on one line, with an ellipsis when it is too
        /// long.
        /// </summary>
        private static void AddStatNameColumn(Transform row, StatDefinition stat, float minWidth, float flexWeight)
        {
            var label = ServiceUIHelper.CreateText(row, stat.Label, 11, new Color(0.82f, 0.88f, 0.94f));
            label.alignment = TextAlignmentOptions.MidlineLeft;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.raycastTarget = false;
            var le = label.gameObject.AddComponent<LayoutElement>();
            ApplyFlexColumnWidth(le, minWidth, flexWeight);
            le.minHeight = TitleHeight;
            le.preferredHeight = TitleHeight;
        }

        /// <summary>
        /// Creates the editable value cell for a stat and registers it in _inputs under the stat
        /// key, which is how reads and writes find it later.
        /// </summary>
        private void AddStatValueColumn(
            Transform row,
            StatDefinition stat,
            string value,
            float minWidth,
            float flexWeight)
        {
            var valueGo = ServiceUIHelper.CreateInputField(row, "Value_" + stat.Key, string.Empty);
            var input = valueGo.GetComponent<TMP_InputField>();
            // The decimal content type limits what can be typed; values loaded from JSON are still
            // set as raw text.
            input.contentType = TMP_InputField.ContentType.DecimalNumber;
            input.text = value;
            if (input.textComponent != null)
                input.textComponent.alignment = TextAlignmentOptions.MidlineLeft;
            if (input.placeholder is TextMeshProUGUI ph)
                ph.alignment = TextAlignmentOptions.MidlineLeft;
            // The text area is found by the child name "TextArea" and inset 4 units on each side
            // only if it exists.
            var textArea = valueGo.transform.Find("TextArea") as RectTransform;
            if (textArea != null)
            {
                textArea.offsetMin = new Vector2(4f, 0f);
                textArea.offsetMax = new Vector2(-4f, 0f);
            }

            var image = valueGo.GetComponent<Image>();
            if (image != null)
                image.color = new Color(0.1f, 0.12f, 0.16f, 1f);
            // The helper's field may or may not already have a LayoutElement, so one is reused or
            // added.
            var le = valueGo.GetComponent<LayoutElement>();
            if (le == null)
                le = valueGo.AddComponent<LayoutElement>();
            ApplyFlexColumnWidth(le, minWidth, flexWeight);
            le.minHeight = TitleHeight;
            le.preferredHeight = TitleHeight;

            // A later render with the same key replaces this entry, and RenderRows clears all
            // entries before rebuilding.
            _inputs[stat.Key] = input;
        }

        /// <summary>
        /// Copies each live field's trimmed text into _values; a null text is stored as empty.
        /// </summary>
        private void ReadInputsIntoValues()
        {
            foreach (var kvp in _inputs)
                _values[kvp.Key] = (kvp.Value.text ?? string.Empty).Trim();
        }

        /// <summary>
        /// Pushes stored text into the live fields; fields whose key has no stored value keep their
        /// current text.
        /// </summary>
        private void ApplyValuesToInputs()
        {
            if (_inputs.Count == 0)
                return;

            foreach (var kvp in _inputs)
            {
                if (_values.TryGetValue(kvp.Key, out var v))
                    kvp.Value.text = v ?? string.Empty;
            }
        }

        /// <summary>
        /// Float style accepts a sign, a decimal point, an exponent and surrounding spaces, but not
        /// thousands separators; the invariant culture means "." is the only decimal mark.
        /// </summary>
        private static bool TryParseNumber(string text, out double number)
        {
            return double.TryParse(
                text.Trim(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out number);
        }

        /// <summary>
        /// Fixes an object's layout height, adding a LayoutElement when none is present.
        /// </summary>
        private static void SetLayoutHeight(GameObject go, float height)
        {
            var le = go.GetComponent<LayoutElement>();
            if (le == null)
                le = go.AddComponent<LayoutElement>();
            le.minHeight = height;
            le.preferredHeight = height;
        }

        /// <summary>
        /// One grid entry: Key is both the _values/_inputs key and the JSON property name, and
        /// Label is the text shown in the name column.
        /// </summary>
        private struct StatDefinition
        {
            public string Key;
            public string Label;
        }

        /// <summary>All persisted stat keys.</summary>
        private static readonly StatDefinition[] StatCatalog =
        {
            new StatDefinition { Key = "mass", Label = "Mass" },
            new StatDefinition { Key = "thrust", Label = "Thrust" },
            new StatDefinition { Key = "maxSpeed", Label = "Max speed" },
            new StatDefinition { Key = "structureMax", Label = "Structure max" },
            new StatDefinition { Key = "structure", Label = "Structure" },
            new StatDefinition { Key = "shieldMax", Label = "Shield max" },
            new StatDefinition { Key = "shield", Label = "Shield" },
            new StatDefinition { Key = "resPem", Label = "PEM resistance" },
            new StatDefinition { Key = "resKinetic", Label = "Kinetic resistance" },
            new StatDefinition { Key = "resHeat", Label = "Heat resistance" },
            new StatDefinition { Key = "maxEnergy", Label = "Max energy" },
            new StatDefinition { Key = "currentEnergy", Label = "Current energy" },
            new StatDefinition { Key = "energyGeneration", Label = "Energy generation" },
            new StatDefinition { Key = "energyConsumption", Label = "Energy consumption" },
            new StatDefinition { Key = "radiationCapacity", Label = "Radiation capacity" },
            new StatDefinition { Key = "currentRadiation", Label = "Current radiation" },
            new StatDefinition { Key = "storageMax", Label = "Storage max" },
            new StatDefinition { Key = "harvestRate", Label = "Harvest rate" },
            new StatDefinition { Key = "thermalCapacity", Label = "Thermal capacity" },
            new StatDefinition { Key = "currentHeat", Label = "Current heat" },
            new StatDefinition { Key = "heatGenerationRate", Label = "Heat generation" },
            new StatDefinition { Key = "coolingCapacityRate", Label = "Cooling capacity" },
        };
    }
}
