// Stand-in for the game: what the game's scenes and prefabs would provide, as host-side helpers that build a world, its screens, players and objects.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Splatform;
using Object = UnityEngine.Object;
using ItemData = ItemDrop.ItemData;

public static class GameHost
{
    // The managers and screens of a loaded world, in session uid's process; server = single player or host, else a client.
    public static void World(long worldId, bool server = true, long uid = 1001L, string worldName = "Midgard")
    {
        Make<ZNet>("_ZNet").StartSession(new World { m_uid = worldId, m_name = worldName }, uid, server);
        Make<ZNetScene>("_ZNetScene"); Make<ObjectDB>("_ObjectDB"); Make<ZoneSystem>("_ZoneSystem"); Make<Game>("_GameMain"); Make<ClutterSystem>("_Clutter");
        var env = Make<EnvMan>("_EnvMan");
        var mist = new GameObject("Mist"); mist.transform.SetParent(env.transform, false); mist.AddComponent<ParticleSystem>(); mist.AddComponent<MistEmitter>();
        env.m_currentEnv.m_psystems = new[] { mist };
        Prefab("Player_tombstone", typeof(ZNetView), typeof(Container), typeof(TombStone));
        PlatformManager.DistributionPlatform = new DistributionPlatform { LocalUser = new PlatformUser(new PlatformUserID("Steam_" + uid)) };
        BuildMinimap(); BuildInventoryGui(); BuildHud();
    }

    // The local player (inventory 8 x 4), replacing the previous one, with its record, profile and entry in the player list; a profile with saved data is loaded; a first spawn starts the intro.
    public static Player LocalPlayer(string name = "Viking", long playerId = 1L, Vector3 position = default, bool firstSpawn = false)
    {
        if (Player.m_localPlayer) Object.Destroy(Player.m_localPlayer.gameObject);
        var go = new GameObject("Player"); go.transform.position = position;
        go.AddComponent<ZNetView>(); go.AddComponent<Rigidbody>(); go.AddComponent<CapsuleCollider>(); go.AddComponent<Animator>(); go.AddComponent<ZSyncAnimation>();
        var player = go.AddComponent<Player>(); player.SetPlayerID(playerId, name); player.SetHealth(player.m_health);
        Player.m_localPlayer = player;
        var game = Game.instance;
        if (game.m_playerProfile == null || game.m_playerProfile.GetPlayerID() != playerId) game.m_playerProfile = new PlayerProfile(name, playerId);
        else game.m_playerProfile.LoadPlayerData(player);
        ZNet.instance.m_players.RemoveAll(p => p.m_name == name);
        ZNet.instance.m_players.Add(new ZNet.PlayerInfo { m_name = name, m_characterID = player.GetZDOID(), m_publicPosition = true, m_position = position });
        if (firstSpawn) game.StartIntro();
        player.OnSpawned(firstSpawn);
        return player;
    }

    // A fresh stack of the named item; the first call registers the item's prefab in the item database.
    public static ItemData Item(string name, ItemData.ItemType type = ItemData.ItemType.Material, int stack = 1, int maxStack = 0, float weight = 1f)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(name);
        if (!prefab)
        {
            prefab = new GameObject(name); prefab.SetActive(false);
            var data = prefab.AddComponent<ItemDrop>().m_itemData;
            data.m_shared = new ItemData.SharedData { m_name = name, m_itemType = type, m_weight = weight };
            data.m_shared.m_maxStackSize = maxStack > 0 ? maxStack : data.IsEquipable() ? 1 : 50;
            data.m_dropPrefab = prefab; ObjectDB.instance.m_items.Add(prefab);
        }
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack; item.m_durability = item.GetMaxDurability();
        return item;
    }

    // Another player in the session: a connected peer whose character record it owns.
    public static ZNetPeer Peer(string name, long uid, long playerId, Vector3 position, bool publicPosition = true, bool admin = false)
    {
        var zdo = ZDOMan.instance.CreateNewZDO(new ZDOID(uid, 1), position, "Player".GetStableHashCode());
        zdo.Set(ZDOVars.s_playerID, playerId); zdo.Set(ZDOVars.s_playerName, name); zdo.Set(ZDOVars.s_health, 100f); zdo.Set(ZDOVars.s_maxHealth, 100f);
        var peer = new ZNetPeer { m_uid = uid, m_playerName = name, m_characterID = zdo.m_uid, m_refPos = position, m_publicRefPos = publicPosition, m_rpc = new ZRpc { m_admin = admin } };
        ZNet.instance.m_peers.Add(peer);
        ZNet.instance.m_players.Add(new ZNet.PlayerInfo { m_name = name, m_characterID = zdo.m_uid, m_publicPosition = publicPosition, m_position = position });
        return peer;
    }

    public static Ship Boat(string prefab, Vector3 position) { Prefab(prefab, typeof(ZNetView), typeof(Ship)); return Spawn(prefab, position).AddComponent<Ship>(); }

    public static Container Chest(Vector3 position, params ItemData[] items)
    {
        var chest = Spawn("piece_chest", position).AddComponent<Container>();
        foreach (var item in items) chest.GetInventory().AddItem(item);
        return chest;
    }

    public static TombStone Grave(Vector3 position, string ownerName, long ownerId, params ItemData[] items)
    {
        var grave = TombStone.Spawn(position, 8, 4); var inv = grave.GetComponent<Container>().GetInventory();
        foreach (var item in items) inv.AddItem(item);
        grave.Setup(ownerName, ownerId); return grave;
    }

    // Ore (MineRock) or a vein (MineRock5) with one box collider per piece, one unit apart along x.
    public static MineRock Rock(Vector3 position, int pieces, float health = 50f) { var r = Pieces<MineRock>("rock", position, pieces); r.m_health = health; return r; }
    public static MineRock5 Vein(Vector3 position, int pieces, float health = 50f) { var r = Pieces<MineRock5>("vein", position, pieces); r.m_health = health; return r; }

    // The start screen: the menu scene and the startup with its intro cinematic.
    public static FejdStartup StartScreen() { Make<MenuScene>("MenuScene"); return Make<FejdStartup>("FejdStartup"); }

    static T Make<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();
    static GameObject Spawn(string name, Vector3 position) { var go = new GameObject(name); go.transform.position = position; go.AddComponent<ZNetView>(); return go; }
    static void Prefab(string name, params Type[] components)
    {
        if (ZNetScene.instance.GetPrefab(name)) return;
        var go = new GameObject(name); go.SetActive(false);
        foreach (var t in components) go.AddComponent(t);
        ZNetScene.instance.m_prefabs.Add(go);
    }
    static T Pieces<T>(string name, Vector3 position, int pieces) where T : Component
    {
        var go = Spawn(name, position); var rock = go.AddComponent<T>();
        for (int i = 0; i < pieces; i++) { var p = new GameObject("piece" + i); p.transform.SetParent(go.transform, false); p.transform.localPosition = new Vector3(i, 0f, 0f); p.AddComponent<BoxCollider>(); }
        return rock;
    }

    // UI pieces are placed from the parent's top-left corner, y growing down, in a 1920 x 1080 canvas.
    static RectTransform Ui(string name, Transform parent, float x, float y, float w, float h)
    {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        if (parent) rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f); rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(w, h);
        return rect;
    }
    static T Ui<T>(string name, Transform parent, float x, float y, float w, float h) where T : Component => Ui(name, parent, x, y, w, h).gameObject.AddComponent<T>();
    static RectTransform Root(string name) { var r = Ui(name, null, 0f, 0f, 1920f, 1080f); r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f); r.anchoredPosition = Vector2.zero; return r; }

    static void BuildMinimap()
    {
        var root = Root("Minimap"); var map = root.gameObject.AddComponent<Minimap>();
        map.m_smallRoot = Ui("small", root, 1700f, 20f, 200f, 200f).gameObject;
        map.m_largeRoot = Ui("large", root, 0f, 0f, 1920f, 1080f).gameObject;
        map.m_mapImageLarge = Ui<RawImage>("map", map.m_largeRoot.transform, 160f, 40f, 1600f, 1000f);
        map.SetMapMode(Minimap.MapMode.Small);
    }

    static void BuildHud()
    {
        var root = Root("Hud"); var hud = root.gameObject.AddComponent<Hud>();
        hud.m_rootObject = Ui("hudroot", root, 0f, 0f, 1920f, 1080f).gameObject;
        hud.m_crosshair = Ui<Image>("crosshair", hud.m_rootObject.transform, 952f, 532f, 16f, 16f);
        hud.m_hoverName = Ui<TextMeshProUGUI>("hover_name", hud.m_rootObject.transform, 980f, 520f, 400f, 120f);
    }

    static void BuildInventoryGui()
    {
        var canvas = Root("InventoryGui"); var gui = canvas.gameObject.AddComponent<InventoryGui>();
        var root = Ui("root", canvas, 0f, 0f, 1920f, 1080f); gui.m_inventoryRoot = root.gameObject;
        gui.m_player = Ui("Player", root, 100f, 100f, 600f, 310f);
        Ui<Image>("Bkg", gui.m_player, 0f, 0f, 600f, 310f);
        gui.m_playerGrid = Grid("PlayerGrid", gui.m_player);
        var armor = Ui("Armor", root, 710f, 100f, 90f, 60f); gui.m_armor = Ui<TextMeshProUGUI>("ac", armor, 0f, 0f, 90f, 60f);
        var weight = Ui("Weight", root, 710f, 170f, 90f, 60f); Ui<Image>("bkg", weight, 0f, 0f, 90f, 60f); gui.m_weight = Ui<TextMeshProUGUI>("weight", weight, 0f, 0f, 90f, 60f);
        gui.m_container = Ui("Container", root, 100f, 440f, 600f, 310f); gui.m_containerGrid = Grid("ContainerGrid", gui.m_container);
        gui.m_takeAllButton = Ui<Button>("TakeAll", gui.m_container, 610f, 15f, 120f, 40f); Ui<Text>("Text", gui.m_takeAllButton.transform, 0f, 0f, 120f, 40f).text = "Take all";
        gui.m_crafting = Ui("Crafting", root, 1300f, 100f, 500f, 700f);
        var prefab = Ui("InventoryElement", null, 0f, 0f, 64f, 64f).gameObject; prefab.SetActive(false);
        prefab.AddComponent<Image>(); var element = prefab.AddComponent<InventoryElement>(); element.m_tooltip = prefab.AddComponent<UITooltip>();
        element.m_icon = Ui<Image>("icon", prefab.transform, 4f, 4f, 56f, 56f);
        element.m_amount = Ui<TextMeshProUGUI>("amount", prefab.transform, 4f, 44f, 56f, 16f);
        element.m_equiped = Ui<Image>("equiped", prefab.transform, 0f, 0f, 64f, 64f);
        element.m_food = Ui<Image>("foodicon", prefab.transform, 44f, 4f, 16f, 16f);
        element.m_food.sprite = Sprite.Create(new Texture2D(16, 16, TextureFormat.RGBA32, false), new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f)); element.m_food.sprite.name = "food";
        gui.m_playerGrid.m_elementPrefab = gui.m_containerGrid.m_elementPrefab = prefab;
        root.gameObject.SetActive(false);
    }
    static InventoryGrid Grid(string name, RectTransform panel)
    {
        var grid = Ui<InventoryGrid>(name, panel, 15f, 15f, 570f, 280f);
        grid.m_gridRoot = Ui("Root", grid.transform, 0f, 0f, 570f, 280f);
        return grid;
    }
}
