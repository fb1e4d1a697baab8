/*
 * Draws the teleport panel on the open large map and keeps it in step with plugin state. Refresh
 * hides the panel when the map is closed, there is no world, or a portal destination overlay is
 * visible, and otherwise rebuilds through Build only when a signature of screen, category, page,
 * language and permissions changes. Build lays out either the main screen or the paged destination
 * picker from PanelLayout slots. Button actions change screen, page or category and clear the
 * signature so the next Refresh rebuilds. Gamepad focus is a grid cell mapped to built controls,
 * moved by Pad.
 */
namespace Wayfarer;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

internal sealed class MapUi
{
    private static readonly Color Ink=new(.92f,.88f,.76f);
    /// <summary>
    /// Enum order matters: an index here is the bit it sets in the permission mask built by
    /// Refresh.
    /// </summary>
    private static readonly Wayfarer.Core.Category[] EveryCategory=(Wayfarer.Core.Category[])System.Enum.GetValues(typeof(Wayfarer.Core.Category));
    private readonly Plugin p;
    private RectTransform root;
    private int page;private string screen="main";private Wayfarer.Core.Category category=Wayfarer.Core.Category.Boat;
    /// <summary>
    /// An empty signature forces the next Refresh onto the rebuild path; lastWorld detects world
    /// changes.
    /// </summary>
    private string signature="";private long lastWorld;
    private bool inputsReady;
    /// <summary>
    /// The held fields copy the inputs of the last slow-path Refresh, letting unchanged calls skip
    /// building the signature string.
    /// </summary>
    private string heldScreen="";private Wayfarer.Core.Category heldCategory;private int heldPage;private string heldLanguage="";
    private bool heldEnabled;private bool heldArmed;private bool heldTeleport;private int heldMask;
    /// <summary>
    /// focus stays null until gamepad navigation picks a cell; navigator is built lazily from
    /// focusables and dropped whenever a control is registered.
    /// </summary>
    private GridNavigator navigator;private GridCell? focus;
    private readonly Dictionary<GridCell,Selectable>focusables=new();
    internal MapUi(Plugin plugin){p=plugin;}
    internal void Destroy()
    {
        focusables.Clear();navigator=null;
        if(root)Object.Destroy(root.gameObject);
        root=null;signature="";
    }
    internal void Refresh()
    {
        var map=Minimap.instance;
        // A world change discards the panel and returns to the main screen on the first page.
        if(p.World!=lastWorld){lastWorld=p.World;Destroy();screen="main";page=0;focus=null;}
        if(!map||!map.m_largeRoot||!map.m_largeRoot.activeSelf||p.World==0)
        {p.State.Close();if(root)root.gameObject.SetActive(false);screen="main";signature="";focus=null;return;}
        if(PortalPickerOpen(map)){p.State.Close();if(root)root.gameObject.SetActive(false);return;}
        // If the picker state was closed elsewhere, the screen falls back to main.
        if(screen=="picker"&&!p.State.PickerOpen)screen="main";
        string language=p.Language;
        bool enabled=p.Options.Enabled.Value,armed=p.State.Armed,teleport=p.CanTeleport;
        // Example: if only the first and third categories are usable, mask is 1|4 = 5.
        int mask=0;for(int index=0;index<EveryCategory.Length;index++)if(p.CanUse(EveryCategory[index]))mask|=1<<index;
        bool unchanged=inputsReady&&screen==heldScreen&&category==heldCategory&&page==heldPage&&language==heldLanguage
            &&enabled==heldEnabled&&armed==heldArmed&&teleport==heldTeleport&&mask==heldMask;
        // The fast path needs an existing panel, a non-empty signature and identical inputs, and
        // only reactivates the panel.
        if(root&&signature.Length>0&&unchanged)root.gameObject.SetActive(true);else
        {
            string next=$"{screen}|{category}|{page}|{language}|{enabled}|{armed}|{teleport}|{string.Join(",",EveryCategory.Where(p.CanUse))}";
            // Any cleared signature differs from the new text, so clearing it always leads to a
            // rebuild here.
            if(!root||signature!=next){Build(map);signature=next;}else root.gameObject.SetActive(true);
            inputsReady=true;heldScreen=screen;heldCategory=category;heldPage=page;heldLanguage=language;
            heldEnabled=enabled;heldArmed=armed;heldTeleport=teleport;heldMask=mask;
        }
        Pad();
    }
    internal static bool PortalPickerOpen(Minimap map)
    {
        if(!map||!map.m_mapImageLarge)return false;
        var overlay=map.m_mapImageLarge.rectTransform.parent;
        // The portal overlay is found by child name under the parent of the large map image.
        var picker=overlay?overlay.Find("Threshold.Destinations"):null;
        return picker&&picker.gameObject.activeInHierarchy;
    }
    private void Build(Minimap map)
    {
        Destroy();
        var layout=screen=="picker"?PickerLayout():MainLayout();
        // PickerLayout returns null only after switching the screen to main, so this second call
        // builds the main layout.
        if(layout==null){Build(map);return;}
        root=KitPanel.Create(map.m_largeRoot.transform,"WayfarerPanel",new Vector2(370,layout.Height),false);
        if(!root)return;
        KitForged.SidePlate(root);
        // Top-left anchoring matches layout coordinates that grow downward, which is why At and
        // Position negate Y.
        root.anchorMin=root.anchorMax=root.pivot=new Vector2(0,1);
        var parent=(RectTransform)root.parent;
        // Scale is set before positioning because Position uses the scaled size.
        root.localScale=Vector3.one*Wayfarer.Core.PanelLayout.Scale(parent.rect.width,parent.rect.height,layout.Height);
        Position(root,.084f,.392f);
        var title=Text(layout,"Title",p.Presentation.Title,19);
        if(KitCanvas.Heading!=null)title.font=KitCanvas.Heading;
        Text(layout,"Brand",p.Presentation.Brand,12);
        if(screen=="picker")Picker(layout);else Main(layout);
        RestoreFocus();
    }
    private Wayfarer.Core.PanelScreen MainLayout()
    {
        return Wayfarer.Core.PanelLayout.Main(p.Presentation,Wayfarer.Core.PanelLayout.MainActions);
    }
    private Wayfarer.Core.Category[] Categories => new[]{Wayfarer.Core.Category.Boat,Wayfarer.Core.Category.Grave,Wayfarer.Core.Category.Player}.Where(p.CanUse).ToArray();
    private Wayfarer.Core.PanelScreen PickerLayout()
    {
        var categories=Categories;
        // With no usable picker category the picker state is closed and null tells Build to fall
        // back.
        if(categories.Length==0){p.State.Close();screen="main";signature="";return null;}
        // A category that became unusable is replaced by the first usable one, on page 0.
        if(!categories.Contains(category)){category=categories[0];page=0;}
        // Page may clamp the requested page; the corrected value is written back for Picker to
        // use.
        var paging=Wayfarer.Core.PanelLayout.Page(p.Catalog.List(category).Count,page);page=paging.Page;
        return Wayfarer.Core.PanelLayout.Picker(categories.Length,paging.Shown);
    }
    private void Main(Wayfarer.Core.PanelScreen layout)
    {
        if(layout.Has("Bed"))Button(layout,"Bed",p.T("bed"),()=>p.Teleports.TryTeleport("bed"));
        if(layout.Has("Stones"))Button(layout,"Stones",p.T("stones"),()=>p.Teleports.TryTeleport("stones"));
        // Arm may leave the state unarmed, so the pick hint is reported only when arming took
        // effect.
        if(layout.Has("Map"))Button(layout,"Map",p.T(p.State.Armed?"armed":"anywhere"),()=>{if(!p.CanUse(Wayfarer.Core.Category.Map)){p.Refuse(Wayfarer.Core.Category.Map);return;}p.State.Arm();if(p.State.Armed)p.Report("pick");});
        if(layout.Has("Advanced"))Button(layout,"Advanced",p.T("destinations"),()=>{if(!p.CanAdvanced){p.Refuse(Wayfarer.Core.Category.Boat);return;}p.State.OpenPicker();screen="picker";page=0;});
        if(layout.Has("PolicyDenied"))Text(layout,"PolicyDenied",p.T("teleportdisabled"),16);
    }
    private void Picker(Wayfarer.Core.PanelScreen layout)
    {
        var categories=Categories;
        // Tab clicks clear the signature so the picker is rebuilt for the new category on its
        // first page.
        var tabs=categories.Select(c=>new KitTab{Id=c.ToString(),Caption=p.T(c.ToString().ToLowerInvariant()),Click=Guard(()=>{category=c;page=0;signature="";})}).ToList();
        var controls=KitTabs.Place(root,tabs,category.ToString(),12,62,346);
        for(int index=0;index<controls.Count&&index<categories.Length;index++)
        {
            // Tabs map in order to the slots Category0, Category1 and so on for focus.
            Focus(layout["Category"+index],controls[index]);
            KitTooltip.Set(controls[index].gameObject,p.T(categories[index].ToString().ToLowerInvariant()),
                p.T(categories[index]==Wayfarer.Core.Category.Boat?"boathelp":categories[index]==Wayfarer.Core.Category.Grave?"deathhelp":"playerhelp"));
        }
        Text(layout,"Help",p.T(category==Wayfarer.Core.Category.Boat?"boathelp":category==Wayfarer.Core.Category.Grave?"deathhelp":"playerhelp"),14);
        // The list is fetched again here and paged with the page PickerLayout corrected; for boats
        // this observes the scene again.
        var destinations=p.Catalog.List(category);var paging=Wayfarer.Core.PanelLayout.Page(destinations.Count,page);
        if(layout.Has("Empty"))Text(layout,"Empty",p.T("none"),16);
        for(int row=0;row<paging.Shown;row++)
        {
            // Rows assume six destinations per page: page 1, row 2 gives index 8, and a tombstone
            // there is labelled 9, while the death point gets no number.
            int destinationIndex=paging.Page*6+row;
            var destination=destinations[destinationIndex];
            string label=p.T(destination.LabelKey)+(string.IsNullOrEmpty(destination.Name)?"":" · "+destination.Name)+(destination.IsLastKnown?" · "+p.T("lastknown"):"");
            if(destination.Category==Wayfarer.Core.Category.Grave&&destination.Id!="death")label+=" · "+(destinationIndex+1).ToString();
            // The click passes only this row's captured id to TryTeleport.
            var control=Button(layout,"Destination"+row,label,()=>p.Teleports.TryTeleport(destination.Id));
            if(control)KitTooltip.Set(control.gameObject,p.T(category.ToString().ToLowerInvariant()),label+"\n"+p.T("destination_help"));
        }
        Button(layout,"Previous","‹",()=>{page=Mathf.Max(0,page-1);signature="";});
        Text(layout,"Page",$"{paging.Page+1} / {paging.PageCount}",16).alignment=TextAlignmentOptions.Center;
        // Next is clamped with the page count from this build.
        Button(layout,"Next","›",()=>{page=Mathf.Min(paging.PageCount-1,page+1);signature="";});
        // Refresh only clears the signature; the list is read again when the next Refresh
        // rebuilds.
        Button(layout,"Refresh",p.T("refresh"),()=>signature="");
        Button(layout,"Cancel",p.T("cancel"),()=>{p.State.Close();screen="main";signature="";});
    }
    private static Vector2 At(Wayfarer.Core.PanelRect rect)=>new(rect.X,-rect.Y);
    private static void Place(RectTransform rect,Wayfarer.Core.PanelRect at)
    {
        rect.anchorMin=rect.anchorMax=rect.pivot=new Vector2(0,1);
        rect.anchoredPosition=At(at);rect.sizeDelta=new Vector2(at.Width,at.Height);
    }
    /// <summary>
    /// Every UI action is wrapped so an exception goes to p.Error instead of escaping the click
    /// handler.
    /// </summary>
    private System.Action Guard(System.Action action)=>()=>{try{action();}catch(System.Exception error){p.Error(error);}};
    private TMP_Text Text(Wayfarer.Core.PanelScreen layout,string name,string words,float size)
    {
        var text=KitCanvas.Text(root,name,words,size,Ink,TextAlignmentOptions.MidlineLeft,true);
        // Text shrinks down to 12 points, or to size if smaller, before it is truncated.
        text.enableAutoSizing=true;text.fontSizeMin=Mathf.Min(12,size);text.fontSizeMax=size;text.overflowMode=TextOverflowModes.Truncate;
        Place(text.rectTransform,layout[name].Rect);return text;
    }
    private Button Button(Wayfarer.Core.PanelScreen layout,string name,string caption,System.Action action)
    {
        var slot=layout[name];
        var control=KitButton.Create(root,name,caption,Guard(action),At(slot.Rect),new Vector2(slot.Rect.Width,slot.Rect.Height));
        if(control){Focus(slot,control);KitTooltip.Set(control.gameObject,caption,ButtonHelp(name));}
        return control;
    }
    private string ButtonHelp(string name)=>name switch
    {
        "Bed" or "Stones"=>p.T("usagehelp"),
        "Map"=>p.T("pick")+"\n"+p.T("usagehelp"),
        "Advanced"=>p.T("cheathelp"),
        "Previous"=>p.T("previous_help"),
        "Next"=>p.T("next_help"),
        "Refresh"=>p.T(category==Wayfarer.Core.Category.Boat?"boathelp":category==Wayfarer.Core.Category.Grave?"deathhelp":"playerhelp"),
        "Cancel"=>p.T("back_help"),
        _=>p.T("destination_help")
    };
    private void Focus(Wayfarer.Core.PanelSlot slot,Selectable control)
    {
        if(!slot.Focusable)return;
        // A slot may cover several grid cells; each maps to the same control.
        foreach(var cell in slot.Cells())focusables[new GridCell(cell.Column,cell.Row)]=control;
        navigator=null;
    }
    private bool Usable(GridCell cell)=>focusables.TryGetValue(cell,out var control)&&control&&control.gameObject.activeInHierarchy&&control.IsInteractable();
    private GridNavigator Navigator()
    {
        if(navigator!=null||focusables.Count==0)return navigator;
        // The grid spans the highest registered column and row plus one; unregistered cells fail
        // Usable.
        int width=focusables.Keys.Max(c=>c.X)+1,height=focusables.Keys.Max(c=>c.Y)+1;
        return navigator=new GridNavigator(width,height,Usable,null,false);
    }
    private void RestoreFocus()
    {
        if(!focus.HasValue)return;
        // Focus is restored only once the gamepad has chosen a cell; if that cell is absent from
        // the new layout, the navigator's start cell is used.
        if(!focusables.ContainsKey(focus.Value)){var cells=Navigator();focus=cells!=null?KitPad.Start(cells):null;}
        Select();
    }
    private void Select()
    {
        if(focus.HasValue&&EventSystem.current!=null&&focusables.TryGetValue(focus.Value,out var control)&&control)
            EventSystem.current.SetSelectedGameObject(control.gameObject);
    }
    private void Pad()
    {
        if(!root||!root.gameObject.activeInHierarchy||!CyribexInput.GamepadActive)return;
        foreach(var button in KitPad.Polled)
        {
            // Start is left alone, only buttons pressed this frame count, and each call handles at
            // most one button.
            if(button==PadButton.Start||!CyribexInput.PadDown(button))continue;
            if(KitPad.ActionOf(button)==KitPadAction.Confirm)
            {
                if(!focus.HasValue||!Usable(focus.Value))return;
                // Confirm is consumed and clicks the focused control only when it is a Button.
                CyribexInput.PadConsume(button);if(focusables[focus.Value] is Button b)b.onClick.Invoke();return;
            }
            var cells=Navigator();if(cells==null)return;
            CyribexInput.PadConsume(button);
            // Other buttons move focus, starting from the navigator's start cell the first time.
            focus=focus.HasValue?KitPad.Next(cells,focus.Value,button):KitPad.Start(cells);
            Select();return;
        }
    }
    internal static void Position(RectTransform panel,float x,float y)
    {
        var parent=(RectTransform)panel.parent;var screen=parent.rect.size;
        var panelSize=Vector2.Scale(panel.sizeDelta,new Vector2(panel.localScale.x,panel.localScale.y));
        // x and y are fractions passed with the parent size and scaled panel size; the returned Y
        // grows downward, hence the negation.
        var point=Wayfarer.Core.PanelLayout.Position(x,y,screen.x,screen.y,panelSize.x,panelSize.y);
        panel.anchoredPosition=new Vector2(point.X,-point.Y);
    }
}
