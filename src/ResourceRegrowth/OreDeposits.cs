/*
 * Moves copper and silver ore deposits, stored as network objects (ZDOs), so that every piece
 * stands a set margin over the deepest hole. Copper is also lifted by a fixed height through its
 * vegetation ground offset. Apply stores the settings, raises copper once per change, and drops a
 * running batch whose settings no longer match. Collected then fills a per-kind queue with ids
 * whose stored stamp differs, and Work drains those queues a few milliseconds per call through One
 * and Target. The SpawnZone patch hands every id made during a zone spawn to Generated, which
 * measures and moves new deposits at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using Math = System.Math;

namespace ResourceRegrowth
{
    /// <summary>
    /// Raises copper deposits by a set height, and measures each copper deposit and silver vein so that every
    /// piece of it can be reached over the deepest hole, tilted to the slope where that puts more of it in reach.
    /// What is near a player's building is left where it is.
    /// </summary>
    internal static class OreDeposits
    {
        /// <summary>
        /// Compared with the vegetation prefab's name; its stable hash is also the prefab id Raise
        /// looks for among the ZDOs.
        /// </summary>
        private const string CopperPrefab = "rock4_copper";
        /// <summary>
        /// Horizontal only: NearBuild compares squared x/z distance with 400, so a piece 12 m east
        /// and 16 m north (144 + 256) is exactly at the edge and still counts.
        /// </summary>
        private const float BuildRadius = 20f;
        // In each pass over what is waiting, before the frame ends: the rest is done at the next one.
        private const double WorkMilliseconds = 4;

        /// <summary>
        /// Set by Apply and cleared by Stop; Collected and Generated return at once while these are
        /// null, so neither works before Apply or after Stop.
        /// </summary>
        private static Settings current;
        private static RegrowthState currentState;

        /// <summary>
        /// Stable hash of a prefixed name, used as the ZDO key of each per-deposit value; the same
        /// name gives the same key in every session.
        /// </summary>
        private static int Key(string name) => StringExtensionMethods.GetStableHashCode("brarelix.resource_regrowth." + name);

        /// <summary>What is raised and how, for both, against one world; whether a world was raised with it.</summary>
        public static bool Apply(Settings settings, RegrowthState state, MonoBehaviour host,
            HashSet<int> piecePrefabs, bool worldLoaded, bool nothingYet)
        {
            // Stored first, so later calls to Collected, Work and Generated use these settings.
            current = settings;
            currentState = state;
            OreReach.Start(host);

            // Copper is raised before anything is compared, because the stamp below includes the
            // CopperRaised value that Raise updates.
            bool raised = Raise(settings, state, piecePrefabs, worldLoaded, nothingYet);

            // AskAll is called at most once, and only when a world is loaded and some kind that
            // measures (margin 0 or more) has its shape ready.
            bool ask = false;
            foreach (var k in kinds)
                ask |= k.margin(settings) >= 0 && worldLoaded && OreReach.Ready(k.shape);
            if (ask) OreReach.AskAll();

            // A batch built with other settings is dropped. Deposits it already finished keep
            // their stored stamp, so the next Collected queues only those whose stamp differs from
            // the new one.
            foreach (var k in kinds)
            {
                var b = k.batch;
                float margin = k.margin(settings), tilt = k.tilt(settings), under = k.under(settings);
                // Margin, tilt, under, dry run and the stamp (which also carries CopperRaised) are
                // all compared; any difference ends the batch.
                if (b != null && (b.margin != margin || b.tilt != tilt || b.under != under
                    || b.dryRun != settings.DryRun.Value
                    || b.stamp != Stamp(k, margin, tilt, under, state.CopperRaised)))
                {
                    RegrowthPlugin.Log.LogInfo($"{k.name} over the deepest hole: the setting changed with {k.queue.Count} deposit(s) of the batch still"
                        + " to do; what is done stays, the rest is measured for the new one.");
                    Report(k, b);
                    End(k);
                }
            }
            return raised;
        }

        /// <summary>
        /// Drops every queue, batch and dry-run memory and forgets the settings, so nothing is
        /// queued or generated again until the next Apply.
        /// </summary>
        public static void Stop()
        {
            foreach (var k in kinds)
            {
                End(k);
                k.dryMeasured.Clear();
            }
            current = null;
            currentState = null;
            OreReach.Reset();
        }

        /// <summary>
        /// Clears one kind's queue, batch and build map; OreReach.Forget is called on every end,
        /// whichever kind ended.
        /// </summary>
        private static void End(Kind k) { k.queue.Clear(); k.batch = null; k.builds = null; OreReach.Forget(); }

        /// <summary>Whether nothing is being measured or waiting for any of them.</summary>
        public static bool Idle()
        {
            // A kind that still has queued ids but no batch counts as busy too.
            foreach (var k in kinds)
                if (k.batch != null || k.queue.Count > 0) return false;
            return true;
        }

        // Copper deposits raised by CopperRaiseMeters over the game's own ground offset: what is generated from
        // now on through the vegetation, and what is already in a loaded world by the change since the last time.
        private static bool Raise(Settings settings, RegrowthState state, HashSet<int> piecePrefabs,
            bool worldLoaded, bool nothingYet)
        {
            // The raise is kept within 0 to 8 m: a setting of 10 acts as 8, and a negative one as
            // 0.
            float raise = Mathf.Clamp(settings.CopperRaiseMeters.Value, 0f, 8f);
            // In a dry run, new copper is generated at the height already applied, so it matches
            // what the world holds and nothing new is committed.
            float target = settings.DryRun.Value ? state.CopperRaised : raise;
            foreach (ZoneSystem.ZoneVegetation vegetation in ZoneSystem.instance.m_vegetation)
            {
                if (vegetation == null || !vegetation.m_prefab || vegetation.m_prefab.name != CopperPrefab) continue;
                // The game's offset is remembered the first time it is seen. Each Apply sets game
                // + target rather than adding to a value already raised: with game 0.5 and target
                // 2, a second Apply still gives 2.5.
                if (!gameOffsets.TryGetValue(vegetation, out float game)) gameOffsets[vegetation] = game = vegetation.m_groundOffset;
                vegetation.m_groundOffset = game + target;
            }
            // Existing deposits move only by the difference from what was last applied. Going from
            // 2 m to 3.5 m moves each by 1.5 m, and going back to 0 lowers each by 3.5 m.
            float change = raise - state.CopperRaised;
            // A dry run, or a change under a millimetre, moves nothing and leaves CopperRaised as
            // it was.
            if (settings.DryRun.Value || Mathf.Abs(change) < 0.001f) return false;

            // Without a loaded world, the raise is recorded only when nothing has been generated
            // yet, since every deposit will then come from the raised vegetation. Otherwise it
            // waits for a loaded world where existing ones can be moved.
            if (!worldLoaded)
            {
                if (!nothingYet) return false;
                state.CopperRaised = raise;
                RegrowthPlugin.Log.LogInfo($"Copper deposits: {raise:0.##} m higher than the game puts them, in a world with nothing generated yet.");
                return true;
            }

            // Every ZDO is scanned for the copper prefab hash, whole deposits only; all of them
            // are moved in this one call, not spread over frames.
            int copper = StringExtensionMethods.GetStableHashCode(CopperPrefab);
            var deposits = new List<ZDO>();
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
                if (zdo.GetPrefab() == copper) deposits.Add(zdo);

            // Collected once per call from the piece prefabs the caller gives.
            var builds = Builds(piecePrefabs);
            int moved = 0, kept = 0;
            foreach (ZDO deposit in deposits)
            {
                Vector3 position = deposit.GetPosition();
                // The kept mark is never cleared here, so a deposit once kept stays kept even if
                // its building is gone. A new one near a build is marked now, so later calls skip
                // it the same way.
                if (deposit.GetBool(Copper.keptHash) || NearBuild(position, builds))
                {
                    deposit.Set(Copper.keptHash, true);
                    kept++;
                    continue;
                }
                // Kept deposits are not moved, yet CopperRaised still advances for all of them.
                position.y += change;
                Move(deposit, position);
                moved++;
            }
            state.CopperRaised = raise;
            RegrowthPlugin.Log.LogInfo($"Copper deposits: {raise:0.##} m higher than the game puts them: {moved} moved by {change:0.##} m,"
                + $" {kept} left where they are for a player's building within {BuildRadius:0} m. World save requested.");
            ZNet.instance.Save(false, true, true);
            return true;
        }

        /// <summary>
        /// Takes ownership for this session before changing the ZDO, then moves any live instance
        /// and the stored position together so the scene object and its data agree. The rotation is
        /// given as Euler angles. Because m_rotation is written directly, the data revision is
        /// raised by hand, and only when the rotation really changes.
        /// </summary>
        private static void Move(ZDO zdo, Vector3 at, Vector3? turn = null)
        {
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            if (view)
            {
                view.transform.position = at;
                if (turn != null) view.transform.rotation = Quaternion.Euler(turn.Value);
            }
            zdo.SetPosition(at);
            if (turn != null && zdo.m_rotation != turn.Value) { zdo.m_rotation = turn.Value; zdo.IncreaseDataRevision(); }
        }

        // Anything that changes what is raised by has to change the stamp too, or a deposit measured with a
        // different margin or with a different max tilt is left as it is.
        private static int Stamp(Kind k, float margin, float tilt, float under, float raised)
        {
            // Silver's stamp leaves out the copper raise, which only concerns copper. The leading
            // 's1', '4' and '3' make the three string formats differ. Values are rounded to three
            // decimals, so a margin of 1.0004 stamps the same as 1.
            if (k == Silver) return StringExtensionMethods.GetStableHashCode($"s1 {margin:0.###} {under:0.###} {tilt:0.###}");
            // Copper with no tilt uses a shorter string, so setting FollowSlope from 0 to any
            // positive value always changes the stamp.
            return StringExtensionMethods.GetStableHashCode(tilt > 0
                ? $"4 {margin:0.###} {raised:0.###} {tilt:0.###}"
                : $"3 {margin:0.###} {raised:0.###}");
        }

        // How a whole deposit stood before it was last turned, and how a fractured one stands.
        private static Vector3 Upright(Kind k, ZDO zdo) =>
            zdo.GetPrefab() != k.shape.WholeHash ? zdo.m_rotation : zdo.GetVec3(k.turnHash, zdo.m_rotation);

        /// <summary>
        /// True for the whole or the fractured prefab of either kind.
        /// </summary>
        public static bool IsDeposit(int prefab)
        {
            foreach (var k in kinds)
                if (k.Is(prefab)) return true;
            return false;
        }

        /// <summary>
        /// Once the player's buildings have been collected: what moves and what is left alone, for the first
        /// time and for any time after. Nothing is done about a deposit the game has not put in the world yet;
        /// what is needed of it is measured when it is put there (ZoneSystem_SpawnZone_Patch).
        /// </summary>
        public static void Collected(List<ZDOID> deposits, Dictionary<Vector2s, List<Vector3>> pieces)
        {
            // Read once, so the whole pass uses one settings object even if Apply runs meanwhile.
            Settings settings = current;
            RegrowthState state = currentState;
            if (settings == null || state == null || ZDOMan.instance == null) return;
            bool asked = false;
            foreach (var k in kinds)
            {
                float margin = k.margin(settings);
                // A kind that measures waits for its shape to be ready and is skipped this time if
                // it is not; AskAll runs at most once per call, for the first ready kind.
                if (margin >= 0)
                {
                    if (!OreReach.Ready(k.shape)) continue;
                    if (!asked) { OreReach.AskAll(); asked = true; }
                }
                // While a batch runs, only its build map is replaced with the newer one. No ids
                // are added, so new deposits wait until the batch ends and Collected runs again.
                if (k.batch != null) { k.builds = pieces; continue; }
                float tilt = k.tilt(settings), under = k.under(settings);
                int stamp = Stamp(k, margin, tilt, under, state.CopperRaised);
                bool dry = settings.DryRun.Value;
                // Outside a dry run, or when the stamp changes, the dry-run memory is emptied: a
                // real run stamps deposits itself, and a new stamp makes earlier dry answers
                // stale.
                if (!dry || k.dryStamp != stamp) { k.dryMeasured.Clear(); k.dryStamp = stamp; }
                foreach (ZDOID uid in deposits)
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(uid);
                    // Skips missing ZDOs, other prefabs, and deposits already stamped with exactly
                    // these settings.
                    if (zdo == null || !k.Is(zdo.GetPrefab()) || zdo.GetInt(k.measuredHash) == stamp) continue;
                    if (dry && k.dryMeasured.Contains(uid)) continue;
                    // With measuring off (negative margin), only deposits raised or turned before
                    // are queued, so they can be set back; one never touched has nothing to undo.
                    if (margin < 0 && zdo.GetFloat(k.upHash) == 0 && Upright(k, zdo) == zdo.m_rotation) continue;
                    k.queue.Enqueue(uid);
                }
                // A batch exists only while its queue holds ids, and it freezes the settings used
                // for every deposit in it.
                if (k.queue.Count == 0) continue;
                k.batch = new Batch { margin = margin, tilt = tilt, under = under, stamp = stamp, dryRun = dry };
                k.builds = pieces;
            }
        }

        /// <summary>The work that has not been done yet, briefly, for each while something is waiting for it.</summary>
        public static void Work()
        {
            // Nothing runs until the game's network and scene objects exist.
            if (ZDOMan.instance == null || !ZNet.instance || !ZNetScene.instance) return;
            Stopwatch watch = null;
            foreach (var k in kinds)
            {
                if (k.batch == null) continue;
                // One stopwatch is shared by both kinds, so copper and silver together stay near
                // WorkMilliseconds per call; silver starts only if copper left time.
                if (watch == null) watch = Stopwatch.StartNew();
                else if (watch.Elapsed.TotalMilliseconds >= WorkMilliseconds) return;
                Work(k, watch);
            }
        }

        private static void Work(Kind k, Stopwatch watch)
        {
            Batch batch = k.batch;
            double started = watch.Elapsed.TotalMilliseconds;
            // The loop stops after one visit per id queued at the start, so ids put back while
            // waiting are not looked at twice in the same call.
            int ones = 0, total = k.queue.Count;
            bool done = false;
            while (k.queue.Count > 0 && ones < total && watch.Elapsed.TotalMilliseconds < WorkMilliseconds)
            {
                ones++;
                ZDOID uid = k.queue.Dequeue();
                ZDO zdo = ZDOMan.instance.GetZDO(uid);
                // An id whose ZDO is gone is simply dropped from the queue.
                if (zdo == null) continue;
                bool wait = false;
                // A deposit that throws counts as failed and is neither retried nor stamped. Only
                // the first failure of a batch is logged with its exception, so repeated failures
                // do not flood the log.
                try { wait = !One(k, batch, zdo); }
                catch (Exception ex)
                {
                    batch.failed++;
                    if (batch.failed == 1) RegrowthPlugin.Log.LogWarning($"{k.name}: the one at {zdo.GetPosition()} could not be measured: {ex}");
                }
                // Waiting ids go to the back of the queue, so the ones behind them are still
                // worked in this call.
                if (wait) k.queue.Enqueue(uid);
                else done = true;
            }
            double worked = watch.Elapsed.TotalMilliseconds - started;
            batch.workMilliseconds += worked;
            batch.worstMilliseconds = Math.Max(batch.worstMilliseconds, worked);
            // A frame that settled something counts as work, one that only waited counts as waiting.
            if (done) batch.frames++; else if (ones > 0) batch.waitedFrames++;
            // The batch stays open while any id remains, including ids still waiting on reads.
            if (k.queue.Count > 0) return;

            // A batch that did nothing is said again only when its count of failures differs from the last one.
            bool more = batch.measured > 0 || batch.kept > 0 || batch.enough > 0 || batch.up.Count > 0 || batch.down.Count > 0 || batch.tilted.Count > 0 || batch.upright > 0;
            // Example: a quiet batch with 3 failures is reported, a second quiet one with 3 says
            // nothing, and a third with 4 is reported. A batch that did something resets the count
            // to 0.
            if (more || batch.failed != k.quietFailed) Report(k, batch);
            k.quietFailed = more ? 0 : batch.failed;
            End(k);
        }

        // One deposit: false while what it needs is still being read, so it is asked again later.
        private static bool One(Kind k, Batch batch, ZDO zdo)
        {
            // A ZDO whose prefab is no longer this kind counts as settled but is not counted.
            if (!k.Is(zdo.GetPrefab())) return true;
            // Already kept: counted and stamped, never moved.
            if (zdo.GetBool(k.keptHash)) { batch.kept++; Done(k, batch, zdo); return true; }

            Vector3 pos = zdo.GetPosition();
            // A deposit inside a player's loaded area is left unstamped and not requeued, so it is
            // not retried in this batch; the next Collected queues it again.
            if (Loaded(zdo)) { batch.postponed++; return true; }

            // up is what earlier passes added, so the change is measured from the game's own
            // height: needing 2.5 m with 1 m already added moves it 1.5 m.
            float up = zdo.GetFloat(k.upHash);
            float grew = 0, tilted = 0;
            // turn is the current rotation, upright the one before any tilt, and straight, the
            // target rotation, starts as upright. With measuring off it stays upright, which turns
            // a tilted deposit back.
            Vector3 turn = zdo.m_rotation, upright = Upright(k, zdo), straight = upright;
            bool whole = zdo.GetPrefab() == k.shape.WholeHash;
            bool capped = false; int shy = 0;
            if (batch.margin >= 0)
            {
                // Tilt is tried only for whole deposits; a fractured one is measured upright.
                OreReach.Result result = Target(k, zdo, batch.margin, up, whole ? batch.tilt : 0, batch.under,
                    upright, out grew, out straight, out tilted, out bool byLocation, out bool bounded, out capped, out shy);
                // Returning false puts the id back in the queue for a later call.
                if (result == OreReach.Result.Waiting) return false;
                if (result == OreReach.Result.Failed) { batch.failed++; return true; }
                batch.measured++;
                if (byLocation) batch.byLocation++;
                if (bounded) batch.bounded++;
            }

            // A player's building is never moved, and a deposit near one is left where it is.
            float change = grew - up;
            bool tip = straight != turn;
            // Less than a centimetre off and not turned counts as high enough, but it is still
            // stamped, so later batches with the same settings skip it.
            if (Mathf.Abs(change) < 0.01f && !tip) { batch.enough++; Short(batch, capped, shy); Done(k, batch, zdo); return true; }
            // When no build map was given, an empty one is made, and nothing counts as near a
            // build.
            if (NearBuild(pos, k.builds ?? (k.builds = new Dictionary<Vector2s, List<Vector3>>())))
            {
                batch.kept++;
                // In a dry run the kept mark is not stored, so a real run checks for the building
                // again.
                if (!batch.dryRun) zdo.Set(k.keptHash, true);
                Done(k, batch, zdo);
                return true;
            }

            // Nothing is counted before this far: by then it is a deposit that is moved, or would be.
            Short(batch, capped, shy);
            // Each distance goes to the up or down list by its sign, for the range and median in
            // the report.
            if (Mathf.Abs(change) >= 0.01f) (change > 0 ? batch.up : batch.down).Add(Mathf.Abs(change));
            if (tip)
            {
                // A turn with no tilt angle is a return to the upright rotation.
                if (tilted > 0) batch.tilted.Add(tilted);
                else batch.upright++;
            }
            if (!batch.dryRun)
            {
                // Height and up are written together, so the next measure starts from the new
                // base. The upright rotation is stored only for a whole deposit, because Upright
                // reads it only for that prefab.
                pos.y += change;
                Move(zdo, pos, tip ? (Vector3?)straight : null);
                zdo.Set(k.upHash, grew);
                if (tip && whole) zdo.Set(k.turnHash, upright);
            }
            // Also runs in a dry run, where it only records the id in memory.
            Done(k, batch, zdo);
            return true;
        }

        // A deposit raised less than it needs to stay under the ground (silver only), and its pieces still out of reach.
        private static void Short(Batch batch, bool capped, int outOfReach)
        {
            // capped and shortVeins count deposits while outOfReach counts pieces: two short
            // deposits missing 3 and 1 pieces give shortVeins 2 and outOfReach 4.
            if (capped) batch.capped++;
            if (outOfReach > 0) { batch.shortVeins++; batch.outOfReach += outOfReach; }
        }

        /// <summary>
        /// Works out the height to add and the rotation to take from one to three OreReach.Measure
        /// calls and returns the first call's result. The out values mean something only when that
        /// result is Done.
        /// </summary>
        private static OreReach.Result Target(Kind k, ZDO zdo, float margin, float up, float maxTilt, float under,
            Vector3 upright, out float target, out Vector3 turn, out float tilted, out bool byLocation,
            out bool bounded, out bool capped, out int outOfReach)
        {
            target = 0; turn = upright; tilted = 0; bounded = false; capped = false; outOfReach = 0;
            // With no ground limit (copper's under is always -1), one measure with tilt allowed
            // decides both height and turn, and a negative height becomes no raise.
            if (under < 0)
            {
                OreReach.Result solo = OreReach.Measure(k.shape, zdo, margin, up, maxTilt,
                    upright, -1, null, out float height, out byLocation, out turn, out tilted, out _);
                // LastBound is read right after each Measure, before the next call.
                bounded = OreReach.LastBound;
                if (solo == OreReach.Result.Done) target = Mathf.Max(0, height);
                return solo;
            }

            // With a ground limit, the upright measure returns the needed height and the room the
            // ground leaves. The shared overs list is passed in and read afterwards by OutOfReach.
            OreReach.Result uprightResult = OreReach.Measure(k.shape, zdo, margin, up, 0, upright,
                under, overs, out float need, out byLocation, out _, out _, out float roomSame);
            bounded = OreReach.LastBound;
            // Not done, or nothing needed: the upright result stands with no raise.
            if (uprightResult != OreReach.Result.Done || need <= 0) return uprightResult;
            // What is raised is cut to the room the ground leaves, and what is still out of reach is left as it is.
            target = Capped(need, roomSame);
            capped = target < need;
            outOfReach = OutOfReach(margin, target);
            // Where pieces are still out of reach, a tilt to the slope is measured too, and taken only where it
            // leaves fewer of them out of reach.
            if (maxTilt <= 0 || outOfReach == 0) return uprightResult;
            OreReach.Result turned = OreReach.Measure(k.shape, zdo, margin, up,
                maxTilt, upright, under, overs, out float needTilt, out bool byLocationTilt,
                out Vector3 tilting, out float tiltDegrees, out float roomTilt);
            bool boundedTilt = OreReach.LastBound;
            // The tilt is dropped when it is not done or turns nothing. It is also dropped when
            // its room is below both zero and the upright room: with an upright room of 0.5, a
            // tilted room of -0.2 is dropped, while with an upright room of -1 it is kept.
            if (turned != OreReach.Result.Done || tilting == upright || roomTilt < Mathf.Min(0, roomSame)) return uprightResult;
            float targetTilt = Capped(needTilt, roomTilt);
            int outTilt = OutOfReach(margin, targetTilt);
            // A tie keeps the deposit upright: 2 pieces short either way stays upright.
            if (outTilt >= outOfReach) return uprightResult;
            target = targetTilt; turn = tilting; tilted = tiltDegrees; capped = targetTilt < needTilt;
            outOfReach = outTilt; byLocation = byLocationTilt; bounded = boundedTilt;
            return uprightResult;
        }

        // The need is capped to the room the ground allows, and never below none.
        private static float Capped(float need, float room) => Mathf.Clamp(Mathf.Min(need, room), 0, Mathf.Max(0, need));

        // How many of what is measured over is out of reach from where target leaves the deposit.
        private static int OutOfReach(float margin, float raise)
        {
            int missed = 0;
            // A piece is out of reach when its value plus the raise falls more than a millimetre
            // short of the margin. With a margin of 1.5, a piece at 0.6 raised 0.8 reaches 1.4 and
            // is missed, while raised 0.9 it reaches 1.5 and counts as in reach.
            foreach (float above in overs) if (above + raise < margin - 0.001f) missed++;
            return missed;
        }

        private static void Done(Kind k, Batch batch, ZDO zdo)
        {
            // A dry run remembers the id in memory only; a real run stores the stamp on the ZDO,
            // which is what Collected compares.
            if (batch.dryRun) k.dryMeasured.Add(zdo.m_uid);
            else zdo.Set(k.measuredHash, batch.stamp);
        }

        private static bool Loaded(ZDO zdo)
        {
            // A deposit counts as loaded when any peer's zone lies within the simulation distance
            // plus one zone on both axes. Distant objects use the total distance, others the near
            // one: with a near distance of 2, a peer in zone (5,5) covers zones 2 to 8 on each
            // axis.
            SimulationDistance sim = ZNet.instance.GetSyncedSimulationDistance();
            int margin = (zdo.Distant ? sim.TotalSimulationDistance : sim.NearSimulationDistance) + 1;
            Vector2s zone = zdo.GetSector();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                Vector2s near = ZoneSystem.GetZone(peer.GetRefPos());
                if (Mathf.Abs(near.x - zone.x) <= margin && Mathf.Abs(near.y - zone.y) <= margin) return true;
            }
            return false;
        }

        /// <summary>
        /// Sorts the caller's list in place and prints its smallest, largest and middle value; with
        /// an even count the upper middle is taken, so 1, 2, 4, 7 shows 4. An empty list gives an
        /// empty string.
        /// </summary>
        internal static string Spread(List<float> list, string unit = " m")
        {
            list.Sort(); return list.Count == 0 ? "" : $" by {list[0]:0.0}–{list[list.Count - 1]:0.0}{unit}, median {list[list.Count / 2]:0.0}";
        }

        /// <summary>
        /// Writes one line per batch. The parts on tilt, ground limit, postponed, failed and
        /// waiting frames appear only when they apply, and a dry run turns 'raised' into 'would be
        /// raised'.
        /// </summary>
        private static void Report(Kind k, Batch b)
        {
            string maybe = b.dryRun ? " would be" : "";
            RegrowthPlugin.Log.LogInfo((b.dryRun ? "Dry run: " : "") + $"{k.name} over the deepest hole ("
                + (b.margin >= 0 ? $"{b.margin:0.##} m" : "off") + $", {k.section} OverDeepestHole): "
                + $"{b.measured} measured, {b.up.Count}{maybe} raised{Spread(b.up)}, {b.down.Count}{maybe} lowered back{Spread(b.down)}, {b.enough} "
                + (b.under >= 0 ? "left as they stand" : "high enough")
                + (b.tilt > 0 || b.tilted.Count > 0 || b.upright > 0
                    ? $", {b.tilted.Count}{maybe} tilted to the slope (at most {b.tilt:0} degrees, {k.section} FollowSlope){Spread(b.tilted, " degrees")}"
                    + (b.upright > 0 ? $", {b.upright}{maybe} stood as the game turned them" : "")
                    : "")
                + (b.under >= 0 && b.margin >= 0
                    ? $"; {b.capped} raised less than they need, to stay {b.under:0.##} m under the ground ({k.section} UnderGround), {b.outOfReach} piece(s) in {b.shortVeins} of them still out of reach"
                    : "")
                + $"; {b.byLocation} on ground a location levels" + (b.bounded > 0
                    ? $" ({b.bounded} by locations in too many turns to pair, at the highest each can leave)"
                    : "")
                + $", {b.kept} left for a player's building within {BuildRadius:0} m"
                + (b.postponed > 0 ? $", {b.postponed} a player has loaded (at a later pass)" : "")
                + (b.failed > 0 ? $", {b.failed} could not be measured" : "")
                + $"; {b.workMilliseconds:0} ms of work over {b.frames} frames, the worst {b.worstMilliseconds:0.0} ms"
                + (b.waitedFrames > 0 ? $", {b.waitedFrames} frames waiting for locations to be read ({OreReach.ReadReport()})" : "")
                + ".");
        }

        /// <summary>
        /// The whole deposits the game has just put into a new zone (every id from <paramref name="first"/>),
        /// measured and raised at once.
        /// </summary>
        public static void Generated(Vector2s zone, uint first)
        {
            // Nothing is measured in a dry run, or when both kinds have measuring off.
            Settings settings = current;
            if (settings == null || currentState == null || settings.DryRun.Value
                || Copper.margin(settings) < 0 && Silver.margin(settings) < 0) return;
            // Ids are rebuilt with this session and every number from first up to the next free
            // one; ids that do not resolve are skipped, and only whole prefabs are taken.
            long session = ZDOMan.GetSessionID();
            List<ZDO> copper = null, silver = null;
            for (uint id = first; id < ZDOMan.instance.m_nextUid; id++)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(session, id));
                if (zdo == null) continue;
                int prefab = zdo.GetPrefab();
                if (prefab == Copper.shape.WholeHash) (copper ?? (copper = new List<ZDO>())).Add(zdo);
                else if (prefab == Silver.shape.WholeHash) (silver ?? (silver = new List<ZDO>())).Add(zdo);
            }
            if (copper != null) Generated(Copper, settings, zone, copper);
            if (silver != null) Generated(Silver, settings, zone, silver);
        }

        private static void Generated(Kind k, Settings settings, Vector2s zone, List<ZDO> deposits)
        {
            float margin = k.margin(settings);
            // A kind with measuring off leaves its new deposits as the game put them.
            if (margin < 0) return;
            Stopwatch watch = Stopwatch.StartNew();
            float tilt = k.tilt(settings), under = k.under(settings);
            int stamp = Stamp(k, margin, tilt, under, currentState.CopperRaised);
            var said = new List<string>();
            foreach (ZDO zdo in deposits)
            {
                // A new deposit has not been raised or turned, so its rotation counts as upright
                // and 0 is passed as what was added before.
                Vector3 upright = zdo.m_rotation;
                OreReach.Result result = Target(k, zdo, margin, 0, tilt, under, upright, out float grew, out Vector3 turn,
                    out float tilted, out bool byLocation, out bool bounded, out _, out int outOfReach);
                // A deposit not settled here is left unstamped, so the next Collected queues it
                // for the batch path.
                if (result != OreReach.Result.Done)
                {
                    said.Add(result == OreReach.Result.Waiting ? "at a later pass (a location near is still being read)" : "not measured");
                    continue;
                }
                bool tip = turn != upright;
                // Under a centimetre and no turn moves nothing, but the stamp below is still
                // written so Collected skips it.
                if (grew >= 0.01f || tip)
                {
                    Vector3 pos = zdo.GetPosition();
                    pos.y += grew;
                    Move(zdo, pos, tip ? (Vector3?)turn : null);
                    zdo.Set(k.upHash, grew);
                    if (tip) zdo.Set(k.turnHash, upright);
                }
                zdo.Set(k.measuredHash, stamp);
                said.Add((grew >= 0.01f ? $"{grew:0.0} m" : "none")
                    + (tip ? $", tilted {tilted:0} degrees" : "")
                    + (outOfReach > 0 ? $", {outOfReach} piece(s) still out of reach to stay under the ground" : "")
                    + (byLocation ? (bounded ? " (on ground a location levels, in too many turns to pair)" : " (on ground a location levels)") : ""));
            }
            OreReach.Forget();
            RegrowthPlugin.Log.LogInfo($"{k.name} in the new zone {zone.x},{zone.y}, raised by what each needs for every piece to reach {margin:0.##} m over the deepest hole"
                + (under >= 0 ? $", no higher than {under:0.##} m under the ground" : "")
                + $": {string.Join(", ", said)} ({watch.Elapsed.TotalMilliseconds:0.0} ms).");
        }

        // Where the players' pieces stand, by zone.
        private static Dictionary<Vector2s, List<Vector3>> Builds(HashSet<int> piecePrefabs)
        {
            // Only objects with a non-zero creator and a prefab in the given set count as player
            // pieces; every ZDO is scanned.
            var builds = new Dictionary<Vector2s, List<Vector3>>();
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
                if (zdo.GetLong(ZDOVars.s_creator) != 0 && piecePrefabs.Contains(zdo.GetPrefab()))
                    NoteBuild(builds, zdo.GetPosition());
            return builds;
        }

        public static void NoteBuild(Dictionary<Vector2s, List<Vector3>> builds, Vector3 at)
        {
            // Pieces at 3000 m or higher never enter the map, so they never keep a deposit in
            // place.
            if (at.y >= 3000f) return;
            // Grouped by zone, so NearBuild only looks at the zones around a deposit.
            Vector2s zone = ZoneSystem.GetZone(at);
            if (!builds.TryGetValue(zone, out List<Vector3> list)) builds[zone] = list = new List<Vector3>();
            list.Add(at);
        }

        /// <summary>
        /// Looks at the deposit's zone and its eight neighbours, which covers the 20 m radius as
        /// long as a zone is wider than 20 m.
        /// </summary>
        private static bool NearBuild(Vector3 at, Dictionary<Vector2s, List<Vector3>> builds)
        {
            Vector2s zone = ZoneSystem.GetZone(at);
            for (int y = zone.y - 1; y <= zone.y + 1; y++)
                for (int x = zone.x - 1; x <= zone.x + 1; x++)
                {
                    if (!builds.TryGetValue(new Vector2s(x, y), out List<Vector3> list)) continue;
                    foreach (Vector3 piece in list)
                    {
                        float dx = piece.x - at.x, dz = piece.z - at.z;
                        if (dx * dx + dz * dz <= BuildRadius * BuildRadius) return true;
                    }
                }
            return false;
        }

        /// <summary>
        /// One pass's frozen settings together with the counters and distance lists that Report
        /// prints; every new Batch starts them all at zero.
        /// </summary>
        private sealed class Batch
        {
            public float margin, tilt, under;
            public int stamp;
            public bool dryRun;
            public int measured, enough, kept, postponed, failed, byLocation, bounded, frames, waitedFrames, upright, capped, shortVeins, outOfReach;
            public double workMilliseconds, worstMilliseconds;
            public readonly List<float> up = new List<float>(), down = new List<float>(), tilted = new List<float>();
        }

        /// <summary>
        /// One ore kind: the keys of its stored values and its setting readers, plus the queue,
        /// batch and build map that Collected fills and Work drains.
        /// </summary>
        private sealed class Kind
        {
            public string name, section;

            public OreReach.Shape shape;
            public int keptHash, upHash, measuredHash, turnHash;
            public Func<Settings, float> margin, tilt, under;

            public Batch batch;
            public bool Is(int prefab) => prefab == shape.WholeHash || prefab == shape.FracturedHash;
            public readonly Queue<ZDOID> queue = new Queue<ZDOID>();
            public Dictionary<Vector2s, List<Vector3>> builds;
            // Dry run leaves the stamps alone, so what has been done once is tracked here or the same answer is
            // printed every time. Changing what it would be changes the stamp, and that clears it too.
            public readonly HashSet<ZDOID> dryMeasured = new HashSet<ZDOID>();
            public int dryStamp, quietFailed;
        }

        // The game's own ground offset of each copper vegetation, before it is raised.
        private static readonly Dictionary<ZoneSystem.ZoneVegetation, float> gameOffsets = new Dictionary<ZoneSystem.ZoneVegetation, float>();
        /// <summary>
        /// One list shared by every Target and OutOfReach call, for both kinds; OutOfReach reads
        /// whatever it holds at that moment.
        /// </summary>
        private static readonly List<float> overs = new List<float>();
        /// <summary>
        /// Copper never has a ground limit, since under is always -1, so Target takes its
        /// single-measure path; tilt is kept within 0 to 45 degrees.
        /// </summary>
        private static readonly Kind Copper = new Kind
        {
            name = "Copper deposits",
            section = "CopperDeposits",
            shape = OreReach.Copper,
            keptHash = Key("copperkept"),
            upHash = Key("copperup"),
            measuredHash = Key("coppermeasured"),
            turnHash = Key("copperturn"),
            margin = s => s.CopperOverDeepestHole.Value,
            tilt = s => Mathf.Clamp(s.CopperFollowSlope.Value, 0, 45),
            under = s => -1
        };
        /// <summary>
        /// Silver's ground limit is kept within 0 to 4 m and is never negative, so Target always
        /// takes the limited path for silver.
        /// </summary>
        private static readonly Kind Silver = new Kind
        {
            name = "Silver veins",
            section = "SilverVeins",
            shape = OreReach.Silver,
            keptHash = Key("silverkept"),
            upHash = Key("silverup"),
            measuredHash = Key("silvermeasured"),
            turnHash = Key("silverturn"),
            margin = s => s.SilverOverDeepestHole.Value,
            tilt = s => Mathf.Clamp(s.SilverFollowSlope.Value, 0, 45),
            under = s => Mathf.Clamp(s.SilverUnderGround.Value, 0, 4)
        };
        /// <summary>
        /// The order here is the work order in Work: copper first, silver with whatever time is
        /// left.
        /// </summary>
        private static readonly Kind[] kinds = { Copper, Silver };
    }

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SpawnZone))]
    internal static class ZoneSystem_SpawnZone_Patch
    {
        /// <summary>
        /// Records the next free id before the zone spawns; 0 means there was no ZDOMan and turns
        /// the postfix off.
        /// </summary>
        private static void Prefix(out uint __state) => __state = ZDOMan.instance != null ? ZDOMan.instance.m_nextUid : 0;

        // What the game put in a zone as it is generated is measured and raised at once (OreDeposits.Generated).
        private static void Postfix(Vector2s zoneID, ZoneSystem.SpawnMode mode, uint __state)
        {
            // Client spawns, a missing ZDOMan beforehand, or no new ids leave nothing to measure.
            if (mode == ZoneSystem.SpawnMode.Client || __state == 0 || ZDOMan.instance.m_nextUid == __state) return;
            // Any exception is logged and not thrown on, so it does not escape from the spawn
            // call.
            try { OreDeposits.Generated(zoneID, __state); }
            catch (Exception ex) { RegrowthPlugin.Log.LogWarning($"Ore deposits in the new zone {zoneID.x},{zoneID.y}: {ex}"); }
        }
    }
}
