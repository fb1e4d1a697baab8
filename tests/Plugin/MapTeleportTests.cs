/*
 * Exercises the plug-in's map travel end to end through a scripted game host. Each test builds a
 * world, loads the plug-in with an optional config text and opens the large map. It then clicks
 * panel buttons, presses mouse or pad keys, or sends RPC requests as a remote peer. Results are
 * read from the local player's position, the last HUD message and the panel's buttons. Ask plays
 * the client side of the request protocol: it encodes with the plug-in's own codecs and decodes
 * the newest message the peer received. Two tests reach private fields by reflection, one to swap
 * the completion handler and one to replay an authorization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Wayfarer.Core;
using Wayfarer.CrucibleIntegration;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using Object = UnityEngine.Object;

namespace Wayfarer.Tests;

public sealed class MapTeleportTests : PluginHost
{
    const string Cheats = "[Cheats]\n";
    /// <summary>
    /// Bed point for the bed tests; landings there end at 32.6 on ground of height 32, not at the
    /// stored 40.
    /// </summary>
    static readonly Vector3 BedAt = new Vector3(200f, 40f, 300f);

    /// <summary>Loads with this config, lets the teleport cooldown run out and opens the large map.</summary>
    void OpenMap(string config = null) { Load(config); Wait(3); Minimap.instance.SetMapMode(Minimap.MapMode.Large); Frames(); }
    /// <summary>
    /// Advances time in half-second frames until at least the span has passed: Wait(3) runs six
    /// frames, Wait(1.2f) runs three, and zero runs none.
    /// </summary>
    static void Wait(float seconds) { for (float t = 0; t < seconds; t += .5f) Host.RunFrame(.5f); }
    /// <summary>
    /// Calls the listener directly, bypassing pointer input, then runs a frame so the panel can
    /// rebuild before the next lookup.
    /// </summary>
    static void Click(string button) { Find<Button>(button).onClick.Invoke(); Frames(); }
    static string Caption(string button) => Find<Button>(button).GetComponentInChildren<TMP_Text>().text;
    /// <summary>
    /// Null while the panel is hidden or gone, since Find only matches objects active in the
    /// hierarchy.
    /// </summary>
    static RectTransform Panel => Find<RectTransform>("WayfarerPanel");
    static string[] Buttons => Panel.GetComponentsInChildren<Button>().Select(b => b.name).ToArray();
    static string Said => MessageHud.Lines.LastOrDefault();
    /// <summary>
    /// Reads a private instance field declared on the runtime type; a missing name makes GetField
    /// return null and GetValue throw.
    /// </summary>
    static object Get(object owner, string field) => owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);

    /// <summary>Sends a request from this peer's game for its player, through the codec both ways, and reads the answer handed back.</summary>
    static (OperationState State, string Code, TReply Reply) Ask<TRequest, TReply>(ZNetPeer peer, long playerId, string operation, IOperationCodec<TRequest, TReply> codec, TRequest request)
    {
        // Sends the operation, the player id as a decimal string and the encoded request; the id
        // may differ from the peer's own.
        peer.m_rpc.Send(RequestClient.RequestMethod, operation, playerId.ToString(), codec.EncodeRequest(request));
        // The newest message the peer received is taken as the answer, so the request must be
        // answered before Send returns.
        var answer = peer.m_rpc.m_received.Last().Parameters;
        // Slot 1 is the state, slot 2 the refusal code (null when granted), and slot 3 the reply
        // bytes; otherwise the reply is left at its default.
        return ((OperationState)answer[1], (string)answer[2], answer[3] is byte[] bytes ? codec.DecodeReply(bytes) : default);
    }
    static (OperationState State, string Code, TeleportGrant Reply) AskBed(ZNetPeer peer, long playerId, string id = "r1") =>
        Ask(peer, playerId, SessionIntegration.Authorize, new TeleportCodec(), new TeleportRequest(id, Category.Bed, "bed", 200f, 40f, 300f));

    [Fact]
    public void Bed_on_the_large_map_takes_the_player_to_the_bed()
    {
        // The custom spawn point is the Bed target; without one the button says there is no bed.
        World(); Game.instance.GetPlayerProfile().SetCustomSpawnPoint(BedAt);
        OpenMap();
        Click("Bed");
        Wait(3);

        Assert.Equal(new Vector3(200f, 32.6f, 300f), LocalPlayer.transform.position);
        Assert.Equal(new[] { "Authorizing travel...", "You travel." }, MessageHud.Lines);
        Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
    }

    [Fact]
    public void The_panel_hides_with_the_map_or_the_portal_picker_and_goes_with_the_world()
    {
        World(); OpenMap();
        Minimap.instance.SetMapMode(Minimap.MapMode.Small); Frames();
        Assert.Null(Panel);
        Minimap.instance.SetMapMode(Minimap.MapMode.Large); Frames();
        Assert.NotNull(Panel);
        // An object with this name beside the large map image counts as the portal picker, and the
        // panel hides while it exists.
        var portals = new GameObject("Threshold.Destinations", typeof(RectTransform));
        portals.transform.SetParent(Minimap.instance.m_mapImageLarge.rectTransform.parent, false); Frames();
        Assert.Null(Panel);
        Object.Destroy(portals); Frames();
        Assert.NotNull(Panel);
        Object.Destroy(ZNet.instance.gameObject); Frames();
        Assert.DoesNotContain(Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None), r => r.name == "WayfarerPanel");
    }

    /// <summary>
    /// Rows: travel or the bed switched off on the host, Stones and Map without their cheat keys, a
    /// client under the host-only cheat, a client allowed but with no server to answer, and the
    /// host allowed to the stones.
    /// </summary>
    [Theory]
    [InlineData(true, "[Server]\nAllowTeleport = false\n", "Bed", "Travel is disabled.")]
    [InlineData(true, "[Server]\nAllowBed = false\n", "Bed", "This destination is disabled.")]
    [InlineData(true, null, "Stones", "This destination is disabled.")]
    [InlineData(true, null, "Map", "This destination is disabled.")]
    [InlineData(false, Cheats + "TeleportToStones = true\n", "Stones", "Only an admin may travel there.")]
    [InlineData(false, Cheats + "TeleportToStones = true\nTeleportToStonesPlayersMay = true\n", "Stones", "The server did not answer the travel request.")]
    [InlineData(true, Cheats + "TeleportToStones = true\n", "Stones", "You travel.")]
    public void Each_setting_gives_its_refusal_and_a_refused_player_stays(bool host, string config, string button, string said)
    {
        // Built directly so the host flag can be chosen; the temple icon gives Stones its target
        // at (-50, 70).
        GameHost.World(42, host); Physics.GroundHeight = 32f; ZoneSystem.instance.m_locationIcons["StartTemple"] = new Vector3(-50f, 0f, 70f);
        LocalPlayer = GameHost.LocalPlayer("Viking", 1, new Vector3(10f, 32f, 10f)); Game.instance.GetPlayerProfile().SetCustomSpawnPoint(BedAt);
        OpenMap(config);
        Click(button); Wait(3);

        Assert.Equal(said, Said);
        // Refused travel leaves the player at (10, 32, 10); only the success row moves it.
        Assert.Equal(said == "You travel." ? new Vector3(-50f, 32.6f, 70f) : new Vector3(10f, 32f, 10f), LocalPlayer.transform.position);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void A_peer_asking_for_its_bed_gets_a_grant_there_and_its_completion_closes_it(bool dedicated)
    {
        if (dedicated) { GameHost.World(42); ZNet.instance.m_dedicated = true; } else World();
        Load(); Frames();
        var peer = GameHost.Peer("Bob", 2002, 7, new Vector3(50f, 32f, 50f));

        var grant = AskBed(peer, 7);
        // The grant echoes the request id and point and names player 7 as its actor.
        Assert.Equal((OperationState.Complete, "7", "r1", new Vector3(200f, 40f, 300f)), (grant.State, grant.Reply.ActorId, grant.Reply.RequestId, new Vector3(grant.Reply.X, grant.Reply.Y, grant.Reply.Z)));
        var done = Ask(peer, 7, SessionIntegration.Complete, new CompletionCodec(), new TeleportCompletion("r1", grant.Reply.GrantId, true));
        Assert.Equal((OperationState.Complete, true), (done.State, done.Reply));
    }

    [Fact]
    public void A_peers_request_is_refused_for_a_cheat_a_boat_it_cannot_show_a_record_not_its_own_a_dead_character_or_an_open_grant()
    {
        World(); ZoneSystem.instance.m_locationIcons["StartTemple"] = new Vector3(-50f, 0f, 70f);
        Load(Cheats + "TeleportToStones = true\nTeleportToBoat = true\n"); Frames();
        // Gives each Stones request a fresh id, so none looks like a repeat.
        int n = 0;
        ZNetPeer Peer(long uid, bool admin = false) => GameHost.Peer("P" + uid, uid, uid, new Vector3(50f, 32f, 50f), admin: admin);
        string Stones(ZNetPeer peer) => Ask(peer, peer.m_uid, SessionIntegration.Authorize, new TeleportCodec(), new TeleportRequest("s" + ++n, Category.Stones, "stones", -50f, 30f, 70f)).Code ?? "granted";
        var player = Peer(11); var admin = Peer(12, true);

        Assert.Equal(("travelrestricted", "granted"), (Stones(player), Stones(admin)));
        // Changing the bound entry applies to the next request without reloading.
        Plugin.Config.Bind("Cheats", "TeleportToStonesPlayersMay", false).Value = true;
        Assert.Equal("granted", Stones(player));
        // A last-known boat that no peer can show is unavailable even to an admin.
        Assert.Equal("unavailable", Ask(Peer(18, true), 18, SessionIntegration.Authorize, new TeleportCodec(), new TeleportRequest("b1", Category.Boat, "boat:18:999", 500f, 40f, 500f, true)).Code);

        var stranger = Peer(13); ZDOMan.instance.GetZDO(stranger.m_characterID).SetOwner(99);
        var dead = Peer(14); ZDOMan.instance.GetZDO(dead.m_characterID).Set(ZDOVars.s_dead, true);
        // Granted and never completed, leaving a grant open for the busy case.
        var busy = Peer(15); AskBed(busy, 15);
        // In order: another owner's record, player 17 asked for by the peer registered as 16, a
        // dead character, and a second request while a grant is open.
        Assert.Equal(("unavailable", "unavailable", "dead", "busy"), (AskBed(stranger, 13).Code, AskBed(Peer(16), 17).Code, AskBed(dead, 14).Code, AskBed(busy, 15, "r2").Code));
    }

    [Fact]
    public void An_armed_map_click_travels_there_instead_of_reaching_the_game()
    {
        // The first, unarmed click on the pin's spot checks it, proving ordinary clicks reach the
        // game.
        World(); var pin = Minimap.instance.AddPin(new Vector3(100f, 0f, 50f), Minimap.PinType.Icon0, "camp", true, false);
        OpenMap(Cheats + "TeleportAnywhere = true\n");
        Input.SetMousePosition(new Vector3(100f, 50f, 0f));
        Input.Press(KeyCode.Mouse0); Frames();
        Assert.True(pin.m_checked);

        Click("Map");
        Assert.Equal("Click the map...", Caption("Map"));
        Assert.Equal("Click a point on the map to travel there.", Said);
        // The pin keeping the state the first click gave it shows the armed click was not passed
        // on.
        Input.Press(KeyCode.Mouse0); Frames(); Wait(3);
        Assert.True(pin.m_checked);
        Assert.Equal(new Vector3(100f, 32.6f, 50f), LocalPlayer.transform.position);
    }

    [Theory]
    [InlineData("none", 10f, 32f, 10f)]
    [InlineData("rock", 105f, 32.6f, 50f)]
    [InlineData("wall", 10f, 32f, 10f)]
    public void An_unsafe_landing_tries_the_ring_then_goes_back(string obstacle, float x, float y, float z)
    {
        World(); OpenMap(Cheats + "TeleportAnywhere = true\n");
        Click("Map");
        if (obstacle == "none") Physics.GroundHeight = float.NaN;
        else
        {
            // Boxes are centred on the click point: the 2-unit rock blocks only that spot, while
            // the 40-unit wall also covers the point 5 east where the rock case lands.
            var box = new GameObject(obstacle) { transform = { position = new Vector3(100f, 32f, 50f) } }.AddComponent<BoxCollider>();
            box.size = Vector3.one * (obstacle == "rock" ? 2f : 40f); Physics.AddOverlap(box);
        }
        Input.SetMousePosition(new Vector3(100f, 50f, 0f)); Input.Press(KeyCode.Mouse0); Frames();
        Wait(6);

        Assert.Equal(new Vector3(x, y, z), LocalPlayer.transform.position);
        Assert.Equal(obstacle == "rock" ? "You travel." : "No safe landing there; you were brought back.", Said);
    }

    [Fact]
    public void Picker_lists_seen_boats_in_pages_of_six()
    {
        World();
        var boats = Enumerable.Range(0, 7).Select(i => GameHost.Boat("Karve", new Vector3(100f + 20f * i, 30f, 100f))).ToList();
        OpenMap(Cheats + "TeleportToBoat = true\nTeleportToGrave = true\n");
        Click("Advanced");
        string Page() => Find<TMP_Text>("Page").text;
        int Rows() => Buttons.Count(b => b.StartsWith("Destination"));
        Assert.Equal(new[] { "TabBoat", "TabGrave" }, Buttons.Take(2));
        Assert.Equal(("1 / 2", 6), (Page(), Rows()));
        Click("Next");
        Assert.Equal(("2 / 2", 1), (Page(), Rows()));
        Click("Next");
        Assert.Equal(("2 / 2", 1), (Page(), Rows()));
        Click("Previous");
        Assert.Equal(("1 / 2", 6), (Page(), Rows()));

        // Twelve live boats but three pages after Refresh: the destroyed boat stays as the one
        // last-known row, making thirteen.
        Object.Destroy(boats[0].gameObject);
        for (int i = 0; i < 6; i++) GameHost.Boat("Karve", new Vector3(-100f - 20f * i, 30f, 100f));
        Click("Refresh");
        Assert.Equal("1 / 3", Page());
        Assert.Equal(1, Panel.GetComponentsInChildren<TMP_Text>().Count(t => t.text.EndsWith("last known")));

        Click("Cancel");
        Assert.Equal(new[] { "Bed", "Stones", "Map", "Advanced" }, Buttons);
    }

    [Theory]
    [InlineData("TabBoat", 1, 0, 105f, 100f)]
    [InlineData("TabGrave", 2, 0, -100f, -100f)]
    [InlineData("TabGrave", 2, 1, -120f, -100f)]
    [InlineData("TabPlayer", 1, 0, 305f, 300f)]
    public void Picking_a_listed_boat_grave_or_player_travels_there(string tab, int listed, int row, float x, float z)
    {
        // Destinations: a boat, the death point, the own grave, a grave of player 7, a peer with a
        // public position and one without.
        World(); GameHost.Boat("Karve", new Vector3(100f, 30f, 100f));
        Game.instance.GetPlayerProfile().SetDeathPoint(new Vector3(-100f, 35f, -100f));
        GameHost.Grave(new Vector3(-120f, 35f, -100f), "Viking", 1, GameHost.Item("Wood"));
        GameHost.Grave(new Vector3(-140f, 35f, -100f), "Ana", 7, GameHost.Item("Wood"));
        GameHost.Peer("Ana", 2002, 7, new Vector3(300f, 40f, 300f)); GameHost.Peer("Bo", 2003, 8, new Vector3(400f, 40f, 400f), publicPosition: false);
        OpenMap(Cheats + "TeleportToBoat = true\nTeleportToGrave = true\nTeleportToPlayer = true\n");
        Click("Advanced"); Click(tab);
        // The other player's grave and the private peer are not listed.
        Assert.Equal(listed, Buttons.Count(b => b.StartsWith("Destination")));
        Click("Destination" + row); Wait(3);

        // Graves are landed on exactly; the boat and player rows land 5 units east of their
        // targets.
        Assert.Equal(new Vector3(x, 32.6f, z), LocalPlayer.transform.position);
    }

    [Fact]
    public void Replayed_grant_is_refused_and_acknowledged_as_not_accepted()
    {
        World(); Game.instance.GetPlayerProfile().SetCustomSpawnPoint(BedAt);
        OpenMap();
        var acks = new List<TeleportCompletion>();
        ((IDisposable)Get(Get(Plugin.Integration, "authority"), "completion")).Dispose();
        // The plug-in's completion handler is disposed and a recorder is registered for Complete
        // in its place, capturing each acknowledgement.
        ZalraRia.Cyribex.Crucible.Plugin.Services.Operations.Register((ProductRegistration)Get(Plugin.Integration, "registration"),
            new OperationDescriptor(SessionIntegration.Complete, new Version(1, 0)), new CompletionCodec(),
            (context, completion) => { acks.Add(completion); return OperationExecution<bool>.Success(true); });

        Find<Button>("Bed").onClick.Invoke();
        // A second click while the first is pending is refused.
        Find<Button>("Bed").onClick.Invoke();
        Assert.Equal("A travel is already under way.", Said);
        // Keeps the pending authorization before the next frame consumes it; writing it back makes
        // the service meet the same grant twice.
        var reply = Get(Plugin.Teleports, "authorization");
        Frames();
        typeof(TeleportService).GetField("authorization", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Plugin.Teleports, reply);
        Frames();

        Assert.Equal("Travel refused.", Said);
        // The first pass is acknowledged as accepted and the replay as not, both for one grant id.
        Assert.Equal(new[] { true, false }, acks.Select(a => a.Accepted));
        Assert.Single(acks.Select(a => a.GrantId).Distinct());
    }

    [Theory]
    [InlineData(false, 10f, 32f, 10f)]
    [InlineData(true, 200f, 40f, 300f)]
    public void A_new_session_drops_the_travel_in_flight(bool started, float x, float y, float z)
    {
        World(); Game.instance.GetPlayerProfile().SetCustomSpawnPoint(BedAt);
        OpenMap();
        Find<Button>("Bed").onClick.Invoke();
        if (started) Frames();
        var world = ZNet.instance.GetWorld();
        Object.Destroy(ZNet.instance.gameObject);
        new GameObject("_ZNet").AddComponent<ZNet>().StartSession(world, 1001, true);
        Wait(3);

        // Without the frame, the player stays put and the request message is the last; with it,
        // the player ends at the bed's stored point.
        Assert.Equal(new Vector3(x, y, z), LocalPlayer.transform.position);
        Assert.Equal(started ? "You travel." : "Authorizing travel...", Said);
    }

    /// <summary>
    /// Counts Start and DpadDown as the game reads them in LateUpdate, showing which pad presses
    /// the panel lets through.
    /// </summary>
    sealed class GameReadsStart : MonoBehaviour { internal int Starts, Downs; void LateUpdate() { if (CyribexInput.PadDown(PadButton.Start)) Starts++; if (CyribexInput.PadDown(PadButton.DpadDown)) Downs++; } }

    [Fact]
    public void Gamepad_moves_focus_over_the_panel_and_confirms_the_focused_button()
    {
        World(); var events = new GameObject("EventSystem").AddComponent<EventSystem>(); Input.Joysticks.Add("Pad");
        var game = new GameObject("Game").AddComponent<GameReadsStart>();
        OpenMap();
        string Pad(KeyCode key) { Input.Press(key); Frames(); return events.currentSelectedGameObject?.name; }

        // JoystickButton11 moves focus down from Bed to Map, and JoystickButton10 moves it back
        // up.
        Assert.Equal("Bed", Pad(KeyCode.JoystickButton11));
        Assert.Equal("Stones", Pad(KeyCode.JoystickButton11));
        Assert.Equal("Map", Pad(KeyCode.JoystickButton11));
        Assert.Equal("Stones", Pad(KeyCode.JoystickButton10));
        // JoystickButton7 keeps focus and reaches the game as Start; no focus press reached it as
        // DpadDown.
        Assert.Equal("Stones", Pad(KeyCode.JoystickButton7));
        Assert.Equal((1, 0), (game.Starts, game.Downs));
        Assert.Equal("Bed", Pad(KeyCode.JoystickButton10));
        Pad(KeyCode.JoystickButton0);
        Assert.Equal("You have no bed.", Said);
    }

    [Fact]
    public void Codecs_round_trip_and_reject_trailing_or_oversized_data()
    {
        var codec = new TeleportCodec(); var completions = new CompletionCodec();
        var request = codec.DecodeRequest(codec.EncodeRequest(new TeleportRequest("r1", Category.Boat, "boat:5:9", 1.5f, 2f, -3f, true)));
        Assert.Equal(("r1", Category.Boat, "boat:5:9", 1.5f, 2f, -3f, true), (request.RequestId, request.Category, request.DestinationId, request.X, request.Y, request.Z, request.IsLastKnown));
        // Expires five seconds out; after the round trip, 4 to 5 seconds remain.
        byte[] reply = codec.EncodeReply(new TeleportGrant("7", 42, "s1", "r1", "g1", Category.Bed, "bed", 4f, 5f, 6f, SessionIntegration.Now + 5));
        var grant = codec.DecodeReply(reply);
        Assert.Equal(("7", 42L, "s1", "r1", "g1", Category.Bed, "bed", 4f, 5f, 6f), (grant.ActorId, grant.WorldId, grant.SessionId, grant.RequestId, grant.GrantId, grant.Category, grant.DestinationId, grant.X, grant.Y, grant.Z));
        Assert.InRange(grant.ExpiresAt - SessionIntegration.Now, 4, 5);
        var ack = completions.DecodeRequest(completions.EncodeRequest(new TeleportCompletion("r1", "g1", true)));
        Assert.Equal(("r1", "g1", true), (ack.RequestId, ack.GrantId, ack.Accepted));
        Assert.False(completions.DecodeReply(completions.EncodeReply(false)));

        byte[] Trailing(byte[] bytes) => bytes.Concat(new byte[] { 0 }).ToArray();
        // The reply with its last eight bytes overwritten by the double 11.0, which must be
        // rejected.
        byte[] LongLife = (byte[])reply.Clone(); BitConverter.GetBytes(11.0).CopyTo(LongLife, LongLife.Length - 8);
        Assert.Throws<InvalidDataException>(() => codec.DecodeReply(Trailing(reply)));
        Assert.Throws<InvalidDataException>(() => codec.DecodeReply(LongLife));
        Assert.Throws<InvalidDataException>(() => codec.DecodeRequest(Trailing(codec.EncodeRequest(new TeleportRequest("r1", Category.Map, "map", 0, 0, 0)))));
        Assert.Throws<InvalidDataException>(() => codec.DecodeRequest(new byte[16385]));
        Assert.Throws<InvalidDataException>(() => completions.DecodeRequest(Trailing(completions.EncodeRequest(new TeleportCompletion("r1", "g1", false)))));
        // A completion reply must be one byte: two bytes fail, and so does the value 2.
        Assert.Throws<InvalidDataException>(() => completions.DecodeReply(new byte[] { 1, 0 }));
        Assert.Throws<InvalidDataException>(() => completions.DecodeReply(new byte[] { 2 }));
    }
}
