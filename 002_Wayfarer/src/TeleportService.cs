/*
 * Runs a client-side teleport in stages. A request is checked locally and sent for asynchronous
 * authorization. The returned task is polled, and an accepted grant moves the player. The landing
 * is then checked and corrected. UpdateLanding drives all of this: it pumps the authorization,
 * then handles either a recovery or a pending landing. The authorization, pending and recovery
 * fields act as a one-at-a-time gate shared by Start, PumpAuthorization and UpdateLanding, and a
 * session generation change wipes them. Tombstone code stores death details on the tombstone's ZDO
 * and shows them in its world and hover text.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Wayfarer.Core;
using UnityEngine;
using HarmonyLib;
using ZalraRia.Cyribex.Crucible;

namespace Wayfarer
{
    internal sealed class TeleportService
    {
        private readonly Plugin p;
        /// <summary>
        /// Target of a completed teleport still awaiting its landing check; recovery is used only
        /// as a flag, its value is never read.
        /// </summary>
        private Vector3? pending;
        private Vector3? recovery;
        private long pendingWorld;
        private float expires;
        private Task<OperationResult<TeleportGrant>>? authorization;
        private CancellationTokenSource? cancellation;
        private PendingTeleport? lifecycle;
        private TeleportRequest? request;
        private long generation = -1;
        private readonly TeleportGrantLedger grants = new TeleportGrantLedger();
        internal TeleportService(Plugin plugin) => p = plugin;
        internal bool AwaitingAuthorization => authorization != null;
        /// <summary>
        /// Map clicks carry no useful height, so y is fixed at the 30 floor used throughout landing
        /// checks.
        /// </summary>
        internal void ToMap(Vector3 position) { position.y = 30f; Start(position, Category.Map, "map", false); }
        internal void TryTeleport(string id)
        {
            if (!p.CanTeleport) { p.Report(p.TeleportRefusal()); return; }
            if (!p.Catalog.TryResolve(id, out var entry, out var reason) || entry == null) { p.Report(reason); return; }
            Vector3 pos = new Vector3(entry.X, entry.Y, entry.Z);
            if (entry.Category == Category.Map || entry.Category == Category.Stones) pos.y = 30f;
            Start(pos, entry.Category, entry.Id, entry.IsLastKnown);
        }
        private TeleportActorFacts? Actor()
        {
            Player player = Player.m_localPlayer; var session = p.Integration.Session;
            if (!player || p.World == 0 || !session.AuthorityReady || session.WorldId != p.World) return null;
            ZNetView view = player.GetComponent<ZNetView>(); if (!view || !view.IsValid() || !view.IsOwner()) return null;
            // The cooldown is read by reflection, with 0 when the field is missing. The last flag
            // becomes true once it reaches 2.
            float cooldown = (float)(AccessTools.Field(typeof(Player), "m_teleportCooldown")?.GetValue(player) ?? 0f);
            return new TeleportActorFacts(player.GetPlayerID().ToString(CultureInfo.InvariantCulture), p.World, session.SessionId, session.IsAdmin, true, !player.IsDead(), player.IsTeleporting(), cooldown >= 2f);
        }
        private void Start(Vector3 target, Category category, string destination, bool lastKnown)
        {
            if (!p.CanUse(category)) { p.Refuse(category); return; }
            // Only one teleport may be in flight: an outstanding authorization, an unchecked
            // landing or a recovery all block a new one.
            if (authorization != null || pending != null || recovery != null) { p.Report("busy"); return; }
            if (!LandingPolicy.IsValid(target.x, target.y, target.z)) { p.Report("unsafe"); return; }
            Player player = Player.m_localPlayer; if (!player) { p.Report("unavailable"); return; }
            if (player.IsDead()) { p.Report("dead"); return; }
            if (player.IsTeleporting()) { p.Report("busy"); return; }
            var actor = Actor(); if (actor == null) { p.Report("unavailable"); return; }
            if (!actor.CooldownReady) { p.Report("rejected"); return; }
            var session = p.Integration.Session; generation = session.Generation;
            Vector3 origin = player.transform.position;
            request = new TeleportRequest(Guid.NewGuid().ToString("N"), category, destination, target.x, target.y, target.z, lastKnown);
            lifecycle = new PendingTeleport(actor, request, generation, p.Integration.MonotonicTime, origin.x, origin.y, origin.z);
            // The task is not awaited here; PumpAuthorization polls it on later UpdateLanding
            // calls.
            cancellation = new CancellationTokenSource(); authorization = p.Integration.AuthorizeAsync(request, cancellation.Token); p.Report("authorizing");
        }
        private void CancelAuthorization()
        { cancellation?.Cancel(); lifecycle?.Cancel(); authorization = null; cancellation?.Dispose(); cancellation = null; request = null; }
        internal void Dispose() { CancelAuthorization(); pending = null; recovery = null; grants.Reset(); }
        private void Acknowledge(TeleportGrant grant, bool accepted) => p.Integration.CompleteAsync(new TeleportCompletion(grant.RequestId, grant.GrantId, accepted), CancellationToken.None);
        private void PumpAuthorization()
        {
            var session = p.Integration.Session;
            // A new session generation invalidates every grant and landing tied to the old one, so
            // all state is dropped and the new generation adopted.
            if (generation != session.Generation) { CancelAuthorization(); pending = null; recovery = null; lifecycle = null; grants.Reset(); generation = session.Generation; return; }
            if (authorization == null) return;
            // The refusal text is taken before CancelAuthorization clears request, since it
            // depends on the request's category.
            if (!p.CanTeleport || request != null && !p.CanUse(request.Category)) { string refusal = request != null ? p.Refusal(request.Category) : p.TeleportRefusal(); CancelAuthorization(); p.Report(refusal); return; }
            if (!authorization.IsCompleted) return;
            // The task is detached before its result is inspected, so each completed authorization
            // is handled exactly once.
            var task = authorization; authorization = null; cancellation?.Dispose(); cancellation = null;
            if (task.IsFaulted || task.IsCanceled) { lifecycle?.Cancel(); p.Report("authorityunavailable"); return; }
            var result = task.Result;
            // Only known refusal codes, "dead" and "busy" are shown as-is; any other code is
            // reported as authorityunavailable.
            if (result.State != OperationState.Complete || result.Reply == null) { lifecycle?.Cancel(); p.Report(TeleportRefusals.Is(result.Code) || result.Code == "dead" || result.Code == "busy" ? result.Code : "authorityunavailable"); return; }
            var grant = result.Reply; var actor = Actor(); Player player = Player.m_localPlayer;
            // Even when local state has vanished, the grant is acknowledged as not accepted so the
            // authority hears back.
            if (actor == null || request == null || lifecycle == null || !player) { Acknowledge(grant, false); return; }
            if (grant.Category != Category.Map && !p.Catalog.TryResolve(grant.DestinationId, out _, out _)) { lifecycle.Cancel(); Acknowledge(grant, false); p.Report("unavailable"); return; }
            Vector3 target = new Vector3(grant.X, grant.Y, grant.Z);
            // Boat and player grants point at moving or occupied spots, so the target is moved to
            // a nearby clear spot first.
            if (grant.Category == Category.Boat || grant.Category == Category.Player)
            {
                if (!LandingResolver.TryResolve(target, out target)) { lifecycle.Cancel(); Acknowledge(grant, false); p.Report("unsafe"); return; }
            }
            // Short-circuiting orders the checks: the grant is consumed only after it is tracked,
            // and the lifecycle accepts it only after consumption.
            if (!grants.TrackVerifiedGrant(grant) || !grants.TryConsume(grant, actor, p.Integration.MonotonicTime) || !lifecycle.TryAccept(grant, actor, session.Generation, p.Integration.MonotonicTime, p.CanUse(grant.Category)))
            { Acknowledge(grant, false); p.Report("rejected"); return; }
            // The acknowledgement reports whether TeleportTo actually started the move.
            bool moved = player.TeleportTo(target, player.transform.rotation, true); Acknowledge(grant, moved);
            if (!moved) { lifecycle.Cancel(); p.Report("rejected"); return; }
            // The landing check stays armed for 30 seconds of unscaled time.
            pending = target; pendingWorld = p.World; expires = UnityEngine.Time.unscaledTime + 30f; p.State.Close(); p.Report("success");
            if (p.Options.CloseMap.Value && Minimap.instance) Minimap.instance.SetMapMode(Minimap.MapMode.Small);
        }
        internal void UpdateLanding()
        {
            PumpAuthorization();
            // A recovery takes precedence over any pending landing.
            if (recovery is Vector3 _)
            {
                Player recovering = Player.m_localPlayer;
                // Recovery is abandoned if the player is gone, the world changed or the 30-second
                // window passed.
                if (!recovering || p.World != pendingWorld || UnityEngine.Time.unscaledTime > expires) { recovery = null; return; }
                var actorFacts = Actor();
                if (actorFacts != null && actorFacts.Alive && !actorFacts.Teleporting && actorFacts.CooldownReady && lifecycle != null && lifecycle.TryRecovery(actorFacts, p.Integration.Session.Generation, p.Integration.MonotonicTime, out var safe))
                { recovering.TeleportTo(new Vector3(safe.X, safe.Y, safe.Z), recovering.transform.rotation, true); recovery = null; p.Report("unsafe"); }
                return;
            }
            if (!(pending is Vector3 target)) return;
            Player player = Player.m_localPlayer;
            if (!player || p.World != pendingWorld || UnityEngine.Time.unscaledTime > expires) { pending = null; return; }
            // Wait until the game finishes moving the player before checking where they ended up.
            if (player.IsTeleporting()) return;
            // Cleared before the checks so the landing correction runs at most once per teleport.
            pending = null;
            // Example: target (100, 30, 100) with the player at (101, y, 102) gives a horizontal
            // distance of √5 ≈ 2.24, which is over 2, so no correction happens.
            if (player.IsDead() || Vector2.Distance(new Vector2(target.x, target.z), new Vector2(player.transform.position.x, player.transform.position.z)) > 2f) return;
            if (!ZNetScene.instance || !ZNetScene.instance.IsAreaReady(target)) return;
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            // The first ray starts 2 m above the target, and the second starts 1000 m above it for
            // targets buried under terrain; if neither hits, recovery starts.
            if (!Physics.Raycast(target + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 2000f, mask, QueryTriggerInteraction.Ignore) && !Physics.Raycast(target + Vector3.up * 1000f, Vector3.down, out hit, 2000f, mask, QueryTriggerInteraction.Ignore)) { Recover(); return; }
            target.y = LandingPolicy.CorrectHeight(target.y, hit.point.y, 30f);
            // An unclear spot is kept only if the ring search finds a replacement; otherwise
            // recovery starts.
            if (!LandingResolver.Clear(target, hit.normal.y) && !LandingResolver.TryResolve(target, out target)) { Recover(); return; }
            // Transform and rigidbody are both moved, and velocity is zeroed, so physics does not
            // carry the player off the corrected spot.
            player.transform.position = target; Rigidbody? body = player.GetComponent<Rigidbody>();
            if (body) { body.position = target; body.linearVelocity = Vector3.zero; }
            // The field is looked up by name; if it is absent, the null-conditional skips the
            // write.
            AccessTools.Field(typeof(Character), "m_maxAirAltitude")?.SetValue(player, target.y);
        }
        /// <summary>
        /// Restarts the 30-second window for the recovery branch of UpdateLanding.
        /// </summary>
        private void Recover() { recovery = Vector3.zero; expires = UnityEngine.Time.unscaledTime + 30f; p.Report("unsafe"); }
    }
    internal static class LandingResolver
    {
        /// <summary>
        /// Sweeps a capsule sized like the local player's collider. Without a collider it uses
        /// radius 0.4, height 1.8 and a center 0.9 m up. For radius 0.4 and height 1.8 the end
        /// spheres sit 0.5 m above and below the center.
        /// </summary>
        internal static bool Clear(Vector3 pos, float normalY)
        {
            Player player = Player.m_localPlayer;
            var capsule = player ? player.GetComponent<CapsuleCollider>() : null;
            Vector3 scale = player ? player.transform.lossyScale : Vector3.one;
            float radius = capsule ? capsule.radius * Mathf.Max(scale.x, scale.z) : 0.4f;
            float height = capsule ? Mathf.Max(capsule.height * scale.y, radius * 2f) : 1.8f;
            Vector3 center = pos + (capsule ? Vector3.Scale(capsule.center, scale) : Vector3.up * 0.9f);
            Vector3 offset = Vector3.up * (height * 0.5f - radius);
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "character", "character_net", "character_ghost");
            bool blocked = false;
            foreach (Collider collider in Physics.OverlapCapsule(center - offset, center + offset, radius, mask, QueryTriggerInteraction.Ignore))
                if (!player || !collider.transform.IsChildOf(player.transform)) { blocked = true; break; }
            // 30.61 sits just above 30.6, the lowest height TryResolve can produce.
            return LandingPolicy.Clear(ZNetScene.instance && ZNetScene.instance.IsAreaReady(pos), normalY, !blocked, pos.y <= 30.61f);
        }
        /// <summary>
        /// Tries 16 candidates: 8 directions 45° apart at 5 m, then at 8 m. The first clear one
        /// wins. For example, i = 2 at radius 5 is offset (0, 0, 5). landing stays equal to target
        /// on failure.
        /// </summary>
        internal static bool TryResolve(Vector3 target, out Vector3 landing)
        {
            landing = target; if (!ZNetScene.instance || !ZNetScene.instance.IsAreaReady(target)) return false;
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            foreach (float radius in new[] { 5f, 8f })
                for (int i = 0; i < 8; i++)
                {
                    Vector3 candidate = target + new Vector3(Mathf.Cos(i * Mathf.PI / 4f) * radius, 0f, Mathf.Sin(i * Mathf.PI / 4f) * radius);
                    // The ray runs from 80 m above to 100 m below the candidate, and hits on ships
                    // are skipped.
                    if (!Physics.Raycast(candidate + Vector3.up * 80f, Vector3.down, out RaycastHit hit, 180f, mask, QueryTriggerInteraction.Ignore) || hit.collider.GetComponentInParent<Ship>()) continue;
                    // The height is placed 0.6 m above the ground, or above the 30 floor when the
                    // ground is lower.
                    candidate.y = Mathf.Max(hit.point.y, 30f) + 0.6f;
                    if (Clear(candidate, hit.normal.y)) { landing = candidate; return true; }
                }
            return false;
        }
    }
    internal static class TombstoneHintsFeature
    {
        private static bool? steppedAside;
        /// <summary>
        /// The plugin list is checked once and cached. The step-aside is reported only the first
        /// time it is detected.
        /// </summary>
        private static bool SteppedAside(Plugin p)
        {
            if (steppedAside == null)
            {
                steppedAside = TombstoneHints.StepsAside(BepInEx.Bootstrap.Chainloader.PluginInfos.Keys);
                if (steppedAside == true) p.Integration.ReportStepAside("tombstone_hints", "PelsaNia.BetterTombstoneHints", "BetterTombstoneHints");
            }
            return steppedAside == true;
        }
        internal static bool Active() { var p = Plugin.Instance; return p != null && p.Options != null && p.Options.Enabled.Value && p.Options.TombstoneHints.Value && !SteppedAside(p); }
        /// <summary>
        /// Stable hashes are used so every client derives the same ZDO keys.
        /// </summary>
        private static readonly int causeKey = "PelsaNia_Cause".GetStableHashCode(), killerKey = "PelsaNia_Killer".GetStableHashCode(), dayKey = "PelsaNia_Day".GetStableHashCode();
        private static readonly AccessTools.FieldRef<TombStone, ZNetView> nview = AccessTools.FieldRefAccess<TombStone, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Character, HitData> lastHit = AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
        private static readonly MethodInfo? currentDay = AccessTools.Method(typeof(EnvMan), "GetCurrentDay");
        internal static bool HasZdo(TombStone tombstone) { ZNetView? view = nview(tombstone); return view != null && view.IsValid(); }
        private static string Localize(string text) => Localization.instance == null ? text : Localization.instance.Localize(text);
        internal static void Write(TombStone tombstone)
        {
            ZNetView? view = nview(tombstone); Player? player = Player.m_localPlayer;
            // Only the ZDO owner writes, so other clients do not overwrite the stored note.
            if (view == null || !view.IsValid() || !view.IsOwner() || player == null || EnvMan.instance == null) return;
            // The day falls back to 0 if the method is missing.
            int day = currentDay?.Invoke(EnvMan.instance, null) is int value ? value : 0;
            HitData? hit = lastHit(player); Character? attacker = hit?.GetAttacker();
            string name = attacker is Player who ? who.GetPlayerName() : attacker != null ? attacker.m_name : "";
            TombstoneNote note = TombstoneHints.Death(hit?.m_hitType.ToString(), attacker, attacker is Player, attacker != null && attacker.IsBoss(), name, day);
            ZDO zdo = view.GetZDO(); zdo.Set(causeKey, note.Cause); zdo.Set(killerKey, note.Killer); zdo.Set(dayKey, note.Day);
        }
        internal static string? Read(TombStone tombstone)
        {
            if (Plugin.Instance == null) return null;
            ZNetView? view = nview(tombstone); if (view == null || !view.IsValid()) return null;
            // An empty cause means no note was stored, so nothing is shown.
            ZDO zdo = view.GetZDO(); string cause = zdo.GetString(causeKey, ""); if (cause.Length == 0) return null;
            var note = new TombstoneNote(cause, zdo.GetString(killerKey, ""), zdo.GetInt(dayKey));
            string day = Localization.instance == null ? "" : Localization.instance.Localize("$msg_newday", note.Day.ToString(CultureInfo.InvariantCulture));
            return TombstoneHints.Render(note, Localize, day);
        }
    }
    internal sealed class TombstoneNameplate : MonoBehaviour
    {
        /// <summary>
        /// next throttles refreshes, and wrapping keeps the original wrap mode so Restore can put
        /// it back.
        /// </summary>
        private TombStone? tombstone; private TMPro.TextWrappingModes wrapping; private float next; private bool shown;
        internal void Initialize(TombStone owner) { tombstone = owner; wrapping = owner.m_worldText.textWrappingMode; }
        private void Update()
        {
            if (tombstone == null || Time.time < next) return;
            // The note is refreshed at most every 0.5 seconds of game time.
            next = Time.time + 0.5f;
            try {
                string? note = TombstoneHintsFeature.Active() ? TombstoneHintsFeature.Read(tombstone) : null;
                // When the note disappears, the plain owner name and wrap mode return once.
                if (note == null) { if (shown) { Restore(); shown = false; } return; }
                tombstone.m_worldText.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
                if (Readable()) { Show(tombstone.GetOwnerName() + "\n" + note); shown = true; }
            } catch (Exception exception) { enabled = false; Plugin.Instance?.Error(exception); }
        }
        private bool Readable() => tombstone != null && TombstoneHintsFeature.HasZdo(tombstone);
        private void OnDestroy() { if (shown && Readable()) Restore(); }
        private void Restore() { if (tombstone == null) return; tombstone.m_worldText.textWrappingMode = wrapping; if (Readable()) Show(tombstone.GetOwnerName()); }
        /// <summary>
        /// The text is assigned only when it differs, which avoids rebuilding an unchanged label.
        /// </summary>
        private void Show(string text) { if (tombstone != null && tombstone.m_worldText.text != text) tombstone.m_worldText.text = text; }
    }
    [HarmonyPatch]
    internal static class TombstonePatches
    {
        [HarmonyPatch(typeof(TombStone), "Setup"), HarmonyPostfix]
        private static void Setup(TombStone __instance) { try { if (TombstoneHintsFeature.Active()) TombstoneHintsFeature.Write(__instance); } catch (Exception exception) { Plugin.Instance?.Error(exception); } }
        [HarmonyPatch(typeof(TombStone), "Start"), HarmonyPostfix]
        private static void Start(TombStone __instance) { try { if (Plugin.Instance != null && __instance.GetComponent<TombstoneNameplate>() == null) __instance.gameObject.AddComponent<TombstoneNameplate>().Initialize(__instance); } catch (Exception exception) { Plugin.Instance?.Error(exception); } }
        [HarmonyPatch(typeof(TombStone), "GetHoverText"), HarmonyPostfix]
        private static void GetHoverText(TombStone __instance, ref string __result)
        { try { if (__result.Length == 0 || !TombstoneHintsFeature.Active()) return; string? note = TombstoneHintsFeature.Read(__instance); if (note != null) __result = TombstoneHints.Insert(__result, note); } catch (Exception exception) { Plugin.Instance?.Error(exception); } }
    }
}
