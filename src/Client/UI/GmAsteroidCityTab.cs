/*
 * A GM tool tab that builds, inspects and reviews one test asteroid carrying a generated city. The
 * constructor lays out input fields and buttons on a panel. BuildRock reads the fields into a
 * CityAsteroidDefinition and clears the previous rock. It then instantiates the asteroid prefab
 * ahead of the local ship, spawns the city on a platform, picks or samples a landing site, orients
 * the platform there and carves the rock beneath it. The current build lives in _instance. TickUi
 * summarizes it, the debug toggle shows or hides its slab, Clear destroys it, and Review hands it
 * with the last build time to the report writer. OnTabShown and OnTabHidden tie the debug slab's
 * visibility to the tab being open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using TMPro;
using UnityEngine;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Services.CityBuilder;
using Debug = UnityEngine.Debug;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// GM tab "City Rock": builds a test asteroid with a generated city landed on it, ahead of the
    /// player, to check the asteroid hub layout. Build: the rock (Resources/Asteroids/AsteroidN,
    /// scaled and rotated), the city from <see cref="RandomStructureGenerator"/> for the seed on a
    /// <see cref="CityPlatform"/>, a landing site (the smoothest valid one when auto-pick is on, else
    /// the given azimuth/elevation) measured by <see cref="AsteroidSurfaceSampler"/>, then the
    /// rock carved under the city by <see cref="AsteroidMeshCarver"/>. Review writes
    /// <see cref="CityAsteroidReport"/> with the tester's note to a file.
    /// </summary>
    public sealed class GmAsteroidCityTab
    {
        private const float BottomInset = 40f;
        /// <summary>
        /// The 1-based prefab number is appended, so index 0 loads "Asteroids/Asteroid1".
        /// </summary>
        private const string AsteroidFolder = "Asteroids/Asteroid";
        /// <summary>
        /// A subfolder of Application.persistentDataPath.
        /// </summary>
        private const string ReviewFolder = "CityRockReviews";
        /// <summary>The rock is built this far ahead of the player, measured in rock radii.</summary>
        private const float BuildDistanceRadii = 3f;
        /// <summary>
        /// With a 60° limit this samples elevations −60, −30, 0, 30 and 60, times azimuths 0 to
        /// 330. That is 5 × 12 = 60 candidate sites.
        /// </summary>
        private const float SiteScanStepDegrees = 30f;
        private const float SiteScanMaxElevation = 60f;

        private readonly Transform _parent;
        private readonly Action<string> _setStatus;
        private TMP_InputField _prefabField, _scaleField, _seedField, _azimuthField, _elevationField, _yawField, _noteField;
        private TextMeshProUGUI _autoPickLabel, _debugLabel, _info;
        private bool _autoPick = true;
        private bool _platformDebug;
        private CityAsteroidInstance _instance;
        /// <summary>
        /// Set only once a build reaches site sampling. Earlier failures (missing prefab or mesh)
        /// leave the previous value for Review.
        /// </summary>
        private long _buildMilliseconds;
        /// <summary>
        /// Taken by every ReadDefinition call, so any build attempt uses up an id, even one that
        /// fails on a missing prefab.
        /// </summary>
        private int _nextId = 1;

        public GameObject Panel { get; private set; }

        public GmAsteroidCityTab(Transform parent, Action<string> setStatus)
        {
            _parent = parent;
            _setStatus = setStatus;
            Build();
        }

        public void OnTabShown()
        {
            // Restores the chosen debug state, which OnTabHidden switched off.
            _instance?.SetPlatformDebugVisible(_platformDebug);
            TickUi();
        }

        /// <summary>The platform debug slab is only drawn while the tool is open.</summary>
        public void OnTabHidden()
        {
            _instance?.SetPlatformDebugVisible(false);
        }

        /// <summary>Keeps the summary line current (distance changes as the player flies).</summary>
        public void TickUi()
        {
            // Returns at once while the panel is hidden, so calling this every frame costs little.
            if (_info == null || Panel == null || !Panel.activeInHierarchy)
                return;

            // Covers both "never built" and an instance whose Root object is gone.
            if (_instance == null || _instance.Root == null)
            {
                _info.text = "No city rock built.";
                return;
            }

            Transform ship = LocalShipUtility.LocalShipRoot;
            string distance = ship != null
                ? Vector3.Distance(ship.position, _instance.Root.position).ToString("0", CultureInfo.InvariantCulture) + " m away"
                : "no local ship";
            var s = _instance.Surface;
            _info.text = $"Rock #{_instance.Definition.Id}: {_instance.BlockCount} blocks, footprint radius {_instance.FootprintRadius:0.#}, " +
                         $"site {(s.Valid ? $"valid (tilt {s.TiltDegrees:0.#}°, coverage {s.Coverage * 100f:0}%)" : "INVALID")}, {distance}.";
        }

        private void Build()
        {
            // The left column is a grid of 32-pixel rows starting at y = −4.
            Panel = GmDropTablesTab.CreateTabPanel(_parent, "AsteroidCityTab");
            Transform p = Panel.transform;

            _prefabField = LabeledInput(p, "Asteroid prefab #", "1", 0);
            _scaleField = LabeledInput(p, "Visual scale", "200", 1);
            _seedField = LabeledInput(p, "City seed", "1", 2);
            _azimuthField = LabeledInput(p, "Site azimuth °", "0", 3);
            _elevationField = LabeledInput(p, "Site elevation °", "0", 4);
            _yawField = LabeledInput(p, "City yaw °", "0", 5);

            // Row 6 of the same grid: −4 − 6 × 32 = −196.
            var auto = GmDropTablesTab.PlaceButton(p, "AutoPick", string.Empty, new Vector2(8f, -4f - 6 * 32f), new Vector2(150f, 26f), ToggleAutoPick);
            _autoPickLabel = auto.GetComponentInChildren<TextMeshProUGUI>(true);
            GmDropTablesTab.PlaceButton(p, "RandomSeed", "Random seed", new Vector2(164f, -4f - 6 * 32f), new Vector2(110f, 26f),
                () => _seedField.text = UnityEngine.Random.Range(1, int.MaxValue).ToString(CultureInfo.InvariantCulture));

            // −4 − 7 × 32 − 6 = −234, one row below the toggles plus a 6-pixel gap.
            const float buttonsY = -4f - 7 * 32f - 6f;
            GmDropTablesTab.PlaceButton(p, "BuildRock", "Build", new Vector2(8f, buttonsY), new Vector2(90f, 28f), BuildRock);
            GmDropTablesTab.PlaceButton(p, "ClearRock", "Clear", new Vector2(104f, buttonsY), new Vector2(90f, 28f), Clear);
            var debug = GmDropTablesTab.PlaceButton(p, "PlatformDebug", string.Empty, new Vector2(200f, buttonsY), new Vector2(150f, 28f), TogglePlatformDebug);
            _debugLabel = debug.GetComponentInChildren<TextMeshProUGUI>(true);

            // The review controls form a second column at x = 380, right of the inputs.
            GmDropTablesTab.PlaceLabel(p, "What looks wrong (goes into the review file)", new Vector2(380f, -4f), new Vector2(440f, 20f));
            _noteField = GmDropTablesTab.PlaceInput(p, "ReviewNote", "Note", new Vector2(380f, -28f), new Vector2(440f, 26f));
            GmDropTablesTab.PlaceButton(p, "Review", "Review", new Vector2(380f, -62f), new Vector2(90f, 28f), Review);

            // Placed 40 pixels below the buttons. Wrapping lets the long summary take two lines.
            _info = GmDropTablesTab.PlaceLabel(p, string.Empty, new Vector2(8f, buttonsY - 40f), new Vector2(820f, 40f));
            _info.textWrappingMode = TextWrappingModes.Normal;
            // Must run after both toggle labels are assigned above.
            RefreshToggleLabels();
        }

        private static TMP_InputField LabeledInput(Transform parent, string label, string value, int row)
        {
            float y = -4f - row * 32f;
            // The label is nudged 3 pixels down to line up with the 26-pixel-high field.
            GmDropTablesTab.PlaceLabel(parent, label, new Vector2(8f, y - 3f), new Vector2(150f, 20f));
            var field = GmDropTablesTab.PlaceInput(parent, label, value, new Vector2(164f, y), new Vector2(110f, 26f));
            field.text = value;
            return field;
        }

        private void ToggleAutoPick()
        {
            _autoPick = !_autoPick;
            RefreshToggleLabels();
        }

        private void TogglePlatformDebug()
        {
            _platformDebug = !_platformDebug;
            _instance?.SetPlatformDebugVisible(_platformDebug);
            RefreshToggleLabels();
        }

        private void RefreshToggleLabels()
        {
            _autoPickLabel.text = _autoPick ? "Auto-pick site: ON" : "Auto-pick site: OFF";
            _debugLabel.text = _platformDebug ? "Platform debug: ON" : "Platform debug: OFF";
        }

        private CityAsteroidDefinition ReadDefinition(Vector3 position)
        {
            // Unparsable text falls back to each call's default. The prefab number is 1-based and
            // becomes 0-based with a floor of 0: "3" gives 2, and "0" or "-5" give 0. Scale is
            // kept at least 0.01. BuildRock overwrites Position once the rock's radius is known.
            return new CityAsteroidDefinition
            {
                Id = _nextId++,
                Position = position,
                AsteroidPrefabIndex = Mathf.Max(0, GmDropTablesTab.ParseInt(_prefabField.text, 1) - 1),
                CitySeed = GmDropTablesTab.ParseInt(_seedField.text, 1),
                SiteAzimuth = GmDropTablesTab.ParseFloat(_azimuthField.text, 0f),
                SiteElevation = GmDropTablesTab.ParseFloat(_elevationField.text, 0f),
                CityYaw = GmDropTablesTab.ParseFloat(_yawField.text, 0f),
                VisualScale = Mathf.Max(0.01f, GmDropTablesTab.ParseFloat(_scaleField.text, 200f)),
                AutoPickSite = _autoPick
            };
        }

        private void BuildRock()
        {
            // Clearing first keeps this tab to one rock at a time.
            Clear();
            Transform ship = LocalShipUtility.LocalShipRoot;
            // With no local ship, the rock is placed from the GM position along world forward.
            Vector3 origin = ship != null ? ship.position : GmStructureSpawner.GetGmPosition();
            Vector3 forward = ship != null ? ship.forward : Vector3.forward;

            var def = ReadDefinition(origin);
            // Converts back to the 1-based resource name.
            var prefab = Resources.Load<GameObject>(AsteroidFolder + (def.AsteroidPrefabIndex + 1));
            if (prefab == null)
            {
                _setStatus($"No asteroid prefab at Resources/{AsteroidFolder}{def.AsteroidPrefabIndex + 1}.");
                return;
            }

            var watch = Stopwatch.StartNew();
            var instance = new CityAsteroidInstance { Definition = def };
            instance.Root = new GameObject("CityRock_" + def.Id).transform;
            instance.Asteroid = UnityEngine.Object.Instantiate(prefab, instance.Root).transform;
            instance.Asteroid.localPosition = Vector3.zero;
            instance.Asteroid.localRotation = def.AsteroidRotation;
            instance.Asteroid.localScale = Vector3.one * def.VisualScale;
            // Stored before the mesh check, so a rock with no measurable mesh still stays in the
            // scene and Clear can remove it.
            _instance = instance;

            if (!AsteroidSurfaceSampler.CollectDetailMesh(instance.Asteroid, out instance.LocalVerts, out instance.LocalTriangles))
            {
                _setStatus("The asteroid has no mesh to measure; nothing was landed on it.");
                return;
            }

            // The radius is the farthest vertex from the rock's local origin, scaled. Example: a
            // farthest vertex at 1.5 with scale 200 gives 300 m, so the rock's centre sits 900 m
            // ahead.
            float localRadius = 0f;
            foreach (Vector3 v in instance.LocalVerts)
                localRadius = Mathf.Max(localRadius, v.magnitude);
            instance.WorldRadius = localRadius * def.VisualScale;
            instance.Root.position = origin + forward * (instance.WorldRadius * BuildDistanceRadii);
            def.Position = instance.Root.position;

            // The city is laid out on the platform first, so its footprint is known in floor-plane space.
            instance.Platform = CityPlatform.Create(instance.Root);
            // The city hangs under the platform's CityAnchor, so it moves with the platform.
            var cityRoot = new GameObject("City").transform;
            cityRoot.SetParent(instance.Platform.CityAnchor, false);
            var sector = new CitySector { Name = "CityRock" };
            sector.Props.AddRange(RandomStructureGenerator.Generate(def.CitySeed));
            // The generated props go into a single sector, are serialized to city DNA and spawned.
            // The count is kept for the summary and the platform.
            instance.BlockCount = CityRenderer.SpawnBlocks(cityRoot, CityDnaCodec.Serialize(new List<CitySector> { sector }));
            // Blocks are read from cityRoot's first child when one exists, otherwise from cityRoot
            // itself.
            instance.CityBlocks = cityRoot.childCount > 0 ? cityRoot.GetChild(0) : cityRoot;

            var shape = AsteroidMeshCarver.ReadCityShape(instance.CityBlocks, instance.Platform.CityAnchor);
            // Half the width and depth of the shape's min–max box. An empty shape gives zero
            // extents.
            instance.FootprintExtents = shape.IsEmpty ? Vector2.zero : (shape.Max - shape.Min) * 0.5f;
            instance.Platform.FitToFootprint(instance.FootprintExtents.x, instance.FootprintExtents.y);
            instance.Platform.SetCityPresent(instance.BlockCount > 0);

            // Converts the footprint radius to the rock's unscaled local units, as the sampler
            // expects: 60 m at scale 200 is 0.3.
            float footprintLocal = Mathf.Max(0.01f, instance.FootprintRadius / def.VisualScale);
            // Auto-pick overwrites the definition's angles. The sample below then measures the
            // chosen site again to get its full surface data.
            if (def.AutoPickSite)
                PickSmoothestSite(instance, footprintLocal);
            instance.Surface = AsteroidSurfaceSampler.SampleSite(instance.LocalVerts, instance.LocalTriangles,
                AsteroidSurfaceSampler.Direction(def.SiteAzimuth, def.SiteElevation), footprintLocal);

            // The rock and platform stay in the scene for inspection, but the city is not moved
            // onto the surface and nothing is carved.
            if (!instance.Surface.Valid)
            {
                watch.Stop();
                _buildMilliseconds = watch.ElapsedMilliseconds;
                _setStatus("No valid landing site there; the city was not placed. Try auto-pick or another angle.");
                instance.SetPlatformDebugVisible(_platformDebug);
                return;
            }

            // The sampler works in the rock's unscaled local frame: the floor sits at Height along
            // the site direction, its up is the fitted normal, turned by the city yaw.
            Vector3 dirLocal = AsteroidSurfaceSampler.Direction(def.SiteAzimuth, def.SiteElevation);
            Transform platform = instance.Platform.CityAnchor;
            platform.position = instance.Asteroid.TransformPoint(dirLocal * instance.Surface.Height);
            Vector3 up = instance.Asteroid.TransformDirection(instance.Surface.NormalLocal).normalized;
            // FromToRotation tilts world up onto the surface normal first. AngleAxis then spins
            // around that same normal by the city yaw, so yaw never changes the tilt.
            platform.rotation = Quaternion.AngleAxis(def.CityYaw, up) * Quaternion.FromToRotation(Vector3.up, up);

            var options = AsteroidMeshCarver.CarveOptions.Default;
            // The carve mask is rasterized from the city shape using the default cell size,
            // vertical reach and skirt outset.
            var mask = AsteroidMeshCarver.FootprintMask.Build(shape, options.MaskCellSize, options.VerticalReach, options.SkirtOutset);
            instance.CarveStats = AsteroidMeshCarver.Carve(instance.Asteroid, platform, shape, mask, options);
            instance.SetPlatformDebugVisible(_platformDebug);

            watch.Stop();
            _buildMilliseconds = watch.ElapsedMilliseconds;
            // Writes the used angles back, so an auto-picked site can be rebuilt with auto-pick
            // off.
            _azimuthField.text = def.SiteAzimuth.ToString("0.##", CultureInfo.InvariantCulture);
            _elevationField.text = def.SiteElevation.ToString("0.##", CultureInfo.InvariantCulture);
            _setStatus($"City rock #{def.Id} built in {_buildMilliseconds} ms.");
            TickUi();
        }

        /// <summary>
        /// Scans azimuths every 30° at elevations from −60° to +60° and keeps the valid site with
        /// the least roughness, writing its angles into the definition.
        /// </summary>
        private static void PickSmoothestSite(CityAsteroidInstance instance, float footprintLocal)
        {
            var def = instance.Definition;
            float best = float.MaxValue;
            // The strict comparison below keeps the first site found when two tie. If no site is
            // valid, the definition's angles stay unchanged.
            for (float el = -SiteScanMaxElevation; el <= SiteScanMaxElevation; el += SiteScanStepDegrees)
            {
                for (float az = 0f; az < 360f; az += SiteScanStepDegrees)
                {
                    var site = AsteroidSurfaceSampler.SampleSite(instance.LocalVerts, instance.LocalTriangles,
                        AsteroidSurfaceSampler.Direction(az, el), footprintLocal);
                    if (!site.Valid || site.Roughness >= best)
                        continue;
                    best = site.Roughness;
                    def.SiteAzimuth = az;
                    def.SiteElevation = el;
                }
            }
        }

        private void Clear()
        {
            if (_instance == null)
                return;
            // The reference is kept after destroying, so TickUi and Review can still see the
            // cleared instance.
            _instance.Destroy();
            _setStatus("City rock cleared.");
            TickUi();
        }

        /// <summary>Writes the review to the persistent data folder; a cleared rock still gets a file.</summary>
        private void Review()
        {
            // Built before the try block, so only the folder and file steps are guarded.
            string text = CityAsteroidReport.Build(_instance, _noteField.text, _buildMilliseconds);
            try
            {
                string folder = Path.Combine(Application.persistentDataPath, ReviewFolder);
                Directory.CreateDirectory(folder);
                // The name uses UTC to the second. A second review in the same second writes the
                // same path and replaces the first file.
                string path = Path.Combine(folder, "city_rock_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".txt");
                File.WriteAllText(path, text);
                Debug.Log("[GmAsteroidCityTab] Review written to " + path);
                _setStatus("Review written to " + path);
            }
            catch (Exception ex)
            {
                // Any failure to create the folder or write the file shows in the status line.
                _setStatus("Could not write the review: " + ex.Message);
            }
        }
    }
}
