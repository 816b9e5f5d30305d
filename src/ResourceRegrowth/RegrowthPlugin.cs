/*
 * The plugin the mod loader creates. It binds the settings and patches the game; when a world runs
 * on this server it loads the world's state, applies the ore settings, works the deposits every
 * frame and starts a regrowth pass a few minutes after the last one ended. When the world goes, it
 * stops and saves what it remembers.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ResourceRegrowth
{
    [BepInPlugin(Guid, "Resource Regrowth", "1.0.0")]
    internal sealed class RegrowthPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony id in Awake and, in RegrowthState, as the start of each
        /// world's state file name, so changing it loses the saved state.
        /// </summary>
        public const string Guid = "brarelix.resource_regrowth";
        /// <summary>Seconds from the end of one pass to the start of the next.</summary>
        private const float PassInterval = 5 * 60f;

        /// <summary>
        /// Static so the other classes can log through this plugin's source; it is set in Awake and
        /// is null before then.
        /// </summary>
        public static ManualLogSource Log;

        private Settings settings;
        /// <summary>Set while a world runs here.</summary>
        private RegrowthState state;
        private LocationObjects objects;
        /// <summary>
        /// Name hashes (GetStableHashCode) of the scene's prefabs: piecePrefabs holds those with a
        /// Piece component, holders those LocationObjects.Holds accepts. Both are built once per
        /// world in Begin.
        /// </summary>
        private HashSet<int> piecePrefabs, holders;
        private Coroutine pass;
        /// <summary>
        /// passing is true from the start of a pass until it ends or End stops it, so only one pass
        /// runs at a time. passSoon makes Update start a pass on its next frame without waiting for
        /// nextPass.
        /// </summary>
        private bool passing, passSoon;
        /// <summary>
        /// Time.time at which Update starts the next pass: PassInterval after Begin, or after the
        /// last pass ended.
        /// </summary>
        private float nextPass;

        private void Awake()
        {
            Log = Logger;
            settings = new Settings(Config);
            Config.SettingChanged += SettingChanged;
            new Harmony(Guid).PatchAll(typeof(RegrowthPlugin).Assembly);
            Log.LogInfo($"{Info.Metadata.Name} {Info.Metadata.Version} loaded.");
        }

        private void Update()
        {
            // Unity's bool conversion of ZNet.instance and the others is false while they are
            // missing or destroyed. A client, where IsServer is false, never calls Begin.
            bool world = ZNet.instance && ZNet.instance.IsServer() && ZDOMan.instance != null && ZoneSystem.instance && ZNetScene.instance;
            if (world && state == null) Begin();
            else if (!world && state != null) End();
            if (state == null) return;
            // Deposits are worked on every frame while a world runs, also during a pass.
            OreDeposits.Work();
            // Example: a pass that ends at Time.time 100 sets nextPass to 400, so the next pass
            // starts on the first frame at or after 400, unless a setting change sets passSoon
            // first.
            if (!passing && (passSoon || Time.time >= nextPass))
            {
                passSoon = false;
                passing = true;
                pass = StartCoroutine(Pass());
            }
        }

        private void Begin()
        {
            // The order matters: state must exist before ZoneReset and Apply receive it, and
            // piecePrefabs must be filled before Apply passes it on.
            state = RegrowthState.Load(ZNet.instance.GetWorldName());
            ZoneReset.Active = new ZoneReset(state);
            // Drops null or destroyed prefabs before GetComponent and name are read.
            var prefabs = ZNetScene.instance.m_prefabs.Where(prefab => prefab).ToList();
            piecePrefabs = new HashSet<int>(prefabs.Where(prefab => prefab.GetComponent<Piece>()).Select(prefab => prefab.name.GetStableHashCode()));
            holders = new HashSet<int>(prefabs.Where(LocationObjects.Holds).Select(prefab => prefab.name.GetStableHashCode()));
            objects = Objects();
            Log.LogInfo($"World {ZNet.instance.GetWorldName()}: regrowth started.");
            Apply();
            // The first pass waits a full interval after the world begins.
            nextPass = Time.time + PassInterval;
        }

        private void End()
        {
            // A pass stopped here never reaches its own save. The save below still keeps what it
            // had already put in state, such as the zone times it notes first.
            if (passing) StopCoroutine(pass);
            passing = false;
            OreDeposits.Stop();
            state.Save();
            // With state null, Update returns early and SettingChanged ignores changes until the
            // next Begin.
            state = null;
            objects = null;
            ZoneReset.Active = null;
            Log.LogInfo("The world is gone: regrowth stopped.");
        }

        private LocationObjects Objects() => new LocationObjects(Settings.Names(settings.Prefabs),
            Settings.Names(settings.Locations), Settings.Names(settings.Exclude));

        private void Apply()
        {
            // Saves only when OreDeposits.Apply returns true. worldLoaded is true once any object
            // exists; nothingYet is true while no zone has been generated.
            if (OreDeposits.Apply(settings, state, this, piecePrefabs,
                    worldLoaded: ZDOMan.instance.m_objectsByID.Count > 0,
                    nothingYet: ZoneSystem.instance.m_generatedZones.Count == 0))
                state.Save();
        }

        private void SettingChanged(object sender, SettingChangedEventArgs e)
        {
            if (state == null) return;
            // Only these three lists rebuild the LocationObjects; any other setting only reaches
            // Apply and the passSoon check below.
            if (e.ChangedSetting == settings.Prefabs || e.ChangedSetting == settings.Locations || e.ChangedSetting == settings.Exclude)
                objects = Objects();
            Apply();
            // A setting change brings the next pass forward only when OreDeposits.Idle returns
            // true; otherwise the pass keeps its usual time.
            if (OreDeposits.Idle()) passSoon = true;
        }

        private System.Collections.IEnumerator Pass()
        {
            // Steps Regrowth.Pass one step per frame so that this wrapper sees when it finishes
            // and can clear passing and schedule the next pass.
            var run = Regrowth.Pass(settings, state, objects, piecePrefabs, holders);
            while (run.MoveNext()) yield return null;
            passing = false;
            // Measured from the end of the pass, so a pass spread over many frames does not
            // shorten the gap before the next one.
            nextPass = Time.time + PassInterval;
        }
    }
}
