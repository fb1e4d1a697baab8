/*
 * Binds every configuration entry the mod reads at run time to a BepInEx ConfigFile. Settings
 * holds the menu, feature, inventory, HUD clock and direct-key entries through plain config.Bind.
 * Options holds the teleport-side entries, bound through the integration's own Bind with section
 * "General" and keys taken from Core. Both are built once in Plugin.Awake, and other code reads
 * the live values through each entry's Value.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text; using BepInEx.Configuration; using HarmonyLib; using UnityEngine; using UnityEngine.Rendering; using UnityEngine.UI; using ItemMenu = ItemDrop.ItemData;
namespace Wayfarer
{
    internal sealed class Settings
    {
        /// <summary>
        /// Each entry is found in the file by its section and key strings in the constructor, so
        /// renaming either leaves the saved value behind and starts again from the default.
        /// </summary>
        internal readonly ConfigEntry<bool> SkipIntro, InstantLoot, AutoRepair, MiningWide, MiningDurability, ExpandInventory, IncreaseWeight, ExtraSlots, OrganizeInventory, QuickStore;
        internal readonly ConfigEntry<float> QuickStoreRange;
        internal readonly ConfigEntry<float> MiningDamage;
        internal readonly ConfigEntry<KeyboardShortcut> MenuKey, QuickStoreKey;
        internal readonly ConfigEntry<bool> ClockEnabled, ShowLocalTime, Clock24h, ShowTimers;
        internal readonly ConfigEntry<int> ClockFontSize;
        internal readonly ConfigEntry<float> ClockInterval;
        /// <summary>
        /// Rows counts inventory rows of eight slots, and CarryWeight is the base limit used only
        /// when IncreaseWeight is on.
        /// </summary>
        internal readonly ConfigEntry<GrassMode> Grass; internal readonly ConfigEntry<FogMode> Fog; internal readonly ConfigEntry<int> Rows; internal readonly ConfigEntry<float> CarryWeight,PanelScale;
        /// <summary>
        /// An entry's position in this array is its only link to a slot group: 0-2 potions, 3-5
        /// ammunition, 6-8 food, in the order built below.
        /// </summary>
        internal readonly ConfigEntry<KeyboardShortcut>[] QuickKeys;
        /// <summary>
        /// Bind returns the value already stored in the file when one exists, and otherwise the
        /// default given here.
        /// </summary>
        internal Settings(ConfigFile config)
        {
            MenuKey=config.Bind("Menu","Atalho",new KeyboardShortcut(KeyCode.F7),"Abre ou fecha o menu de qualidade de vida.");
            // AcceptableValueRange makes BepInEx clamp out-of-range values, so a scale of 2 read
            // from the file becomes 1.30.
            PanelScale=config.Bind("Menu","Escala",1f,new ConfigDescription("Escala da interface.",new AcceptableValueRange<float>(.65f,1.30f)));
            SkipIntro=config.Bind("Funcoes","Pular introducao",true,"Pula o vídeo inicial e a introdução de um personagem novo.");
            InstantLoot=config.Bind("Funcoes","Loot instantaneo",true,"Libera o loot do corpo imediatamente, mantendo a tabela de drops do jogo.");
            AutoRepair=config.Bind("Funcoes","Reparo automatico",true,"Repara ao abrir uma estação compatível, respeitando nível e cobertura.");
            MiningWide=config.Bind("Funcoes","Mineracao ampliada",false,"A picareta também atinge as demais partes da mesma formação.");
            // No range is set here, so zero, negative or very large multipliers are accepted as
            // written.
            MiningDamage=config.Bind("Funcoes","Dano mineracao ampliada",1f,"Multiplicador do dano nas demais partes da formação (1 = 100%).");
            MiningDurability=config.Bind("Funcoes","Durabilidade mineracao ampliada",false,"As partes adicionais também consomem durabilidade da picareta.");
            Fog=config.Bind("Funcoes","Nevoa",FogMode.Padrao,"Densidade da névoa: original, suave ou limpo.");
            Grass=config.Bind("Funcoes","Grama",GrassMode.Padrao,"Quantidade de grama: original, suave ou limpo.");
            // Rows is held to 4..9 and each row has 8 slots, so the grid runs from 32 to 72 slots;
            // the default of 6 gives 48.
            ExpandInventory=config.Bind("Inventario","Expandir inventario",false,"Ativa a quantidade de linhas configurada."); Rows=config.Bind("Inventario","Linhas",6,new ConfigDescription("8 espaços por linha, incluindo a barra de atalhos.",new AcceptableValueRange<int>(4,9)));
            // The base weight is clamped to 300..3000, with a default of 450.
            IncreaseWeight=config.Bind("Inventario","Aumentar peso",false,"Ativa o limite base configurado; bônus de equipamento continuam funcionando."); CarryWeight=config.Bind("Inventario","Peso base",450f,new ConfigDescription("Peso base máximo.",new AcceptableValueRange<float>(300,3000)));
            ExtraSlots=config.Bind("Inventario","Slots extras",false,"Equipamentos, acessório, três comidas, três poções e três munições.");
            OrganizeInventory=config.Bind("Inventario","Organizar inventario",true,"Mostra o botão Organizar abaixo do peso no inventário.");
            QuickStore=config.Bind("Inventario","Guardar rapido",true,"Guarda itens iguais nos baús próximos com a tecla de atalho, sem abrir o inventário.");
            QuickStoreKey=config.Bind("Inventario","Tecla guardar",new KeyboardShortcut(KeyCode.K),"Tecla para guardar itens iguais nos baús próximos.");
            // The store range is clamped to 5..50 metres, with a default of 20.
            QuickStoreRange=config.Bind("Inventario","Alcance guardar",20f,new ConfigDescription("Alcance em metros para guardar nos baús próximos.",new AcceptableValueRange<float>(5f,50f)));
            ClockEnabled=config.Bind("HUD","Relogio",true,"Mostra o dia atual e o horário do jogo abaixo do minimapa.");
            ShowLocalTime=config.Bind("HUD","Hora local",false,"Mostra o horário do computador abaixo do horário do jogo.");
            Clock24h=config.Bind("HUD","Formato 24h",true,"Ativado usa 24h; desativado usa 12h com AM/PM.");
            ClockFontSize=config.Bind("HUD","Tamanho da fonte",16,new ConfigDescription("Tamanho da fonte do relógio.",new AcceptableValueRange<int>(10,32)));
            // The refresh interval is clamped to 0.25..5 seconds, so the clock refreshes at most
            // four times a second.
            ClockInterval=config.Bind("HUD","Intervalo de atualizacao",.5f,new ConfigDescription("Intervalo de atualização do relógio em segundos.",new AcceptableValueRange<float>(.25f,5f)));
            ShowTimers=config.Bind("HUD","Temporizadores",true,"Mostra o tempo restante ao olhar para plantas, fornos, colmeias e outros processos.");
            // These entries pass no description; each key can still be rebound in the file like
            // any other shortcut.
            QuickKeys=new[]{config.Bind("Atalhos diretos","Pocao 1",new KeyboardShortcut(KeyCode.Keypad1)),config.Bind("Atalhos diretos","Pocao 2",new KeyboardShortcut(KeyCode.Keypad2)),config.Bind("Atalhos diretos","Pocao 3",new KeyboardShortcut(KeyCode.Keypad3)),config.Bind("Atalhos diretos","Municao 1",new KeyboardShortcut(KeyCode.Keypad4)),config.Bind("Atalhos diretos","Municao 2",new KeyboardShortcut(KeyCode.Keypad5)),config.Bind("Atalhos diretos","Municao 3",new KeyboardShortcut(KeyCode.Keypad6)),config.Bind("Atalhos diretos","Comida 1",new KeyboardShortcut(KeyCode.Z)),config.Bind("Atalhos diretos","Comida 2",new KeyboardShortcut(KeyCode.X)),config.Bind("Atalhos diretos","Comida 3",new KeyboardShortcut(KeyCode.C))};
        }
    }
}
namespace Wayfarer
{
    /// <summary>
    /// Each enum has three modes, with the game's default first; the other two match the soft and
    /// clear choices named in the descriptions.
    /// </summary>
    internal enum FogMode { Padrao, Reduzida, Desativada }
    internal enum GrassMode { Padrao, Reduzida, Desativada }
    /// <summary>
    /// The client settings of the teleport side; the keys are Core's ConfigurationKeys.
    /// </summary>
    internal sealed class Options
    {
        /// <summary>
        /// This is the one section shared by every Options entry.
        /// </summary>
        internal const string Section = "General";
        internal readonly ConfigEntry<bool> Enabled, CloseMap, ShowMessages, TombstoneHints; internal readonly ConfigEntry<string> Language;
        /// <summary>
        /// The entries go through integration.Bind rather than config.Bind, with their keys taken
        /// from Core.ConfigurationKeys, so both sides use the same names.
        /// </summary>
        internal Options(CrucibleIntegration.CrucibleServices integration, ConfigFile config)
        {
            Enabled=integration.Bind(config,Section,Core.ConfigurationKeys.Enabled,true,new ConfigDescription("Turns Wayfarer travel and tombstone hints on or off."));
            // Only names from Core.WayfarerLanguages.Settings are accepted; "Auto" is resolved
            // later by Plugin.Language from the game's selected language.
            Language=integration.Bind(config,Section,Core.ConfigurationKeys.Language,"Auto",new ConfigDescription("Language of the map panel; Auto follows the game.",new AcceptableValueList<string>(Core.WayfarerLanguages.Settings)));
            CloseMap=integration.Bind(config,Section,Core.ConfigurationKeys.CloseMap,true,new ConfigDescription("Returns the map to small after a teleport."));
            ShowMessages=integration.Bind(config,Section,Core.ConfigurationKeys.Messages,true,new ConfigDescription("Shows teleport messages in the centre of the screen."));
            // The default comes from Core.TombstoneHints.DefaultEnabled rather than a literal.
            TombstoneHints=integration.Bind(config,Section,Core.ConfigurationKeys.TombstoneHints,Core.TombstoneHints.DefaultEnabled,new ConfigDescription("Shows how and when the player died on the grave."));
        }
    }
}
