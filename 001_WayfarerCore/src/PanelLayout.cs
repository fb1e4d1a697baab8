/*
 * Builds fixed pixel layouts for a main menu and a paged destination picker, then fits them into a
 * parent area. Each screen is a list of named slots, and slots with Row 0 or more also sit on a
 * focus grid, covering Span columns from Column. Page turns an item count into the page and shown
 * count that Picker expects, and Scale and Position then size and place the panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Wayfarer.Core
{
    public readonly struct PanelRect
    {
        public float X{get;}
        public float Y{get;}
        public float Width{get;}
        public float Height{get;}
        public PanelRect(float x,float y,float width,float height){X=x;Y=y;Width=width;Height=height;}
        public float Right=>X+Width;
        public float Bottom=>Y+Height;
    }
    public readonly struct PanelSlot
    {
        public string Name{get;}
        public SlotKind Kind{get;}
        public PanelRect Rect{get;}
        public int Row{get;}
        public int Column{get;}
        public int Span{get;}
        public PanelSlot(string name,SlotKind kind,PanelRect rect,int row=-1,int column=0,int span=1){Name=name;Kind=kind;Rect=rect;Row=row;Column=column;Span=span;}
        public bool Focusable=>Row>=0;
        /// <summary>
        /// For Column 2, Span 2, Row 3 this yields (2,3) and (3,3).
        /// </summary>
        public IEnumerable<(int Column,int Row)> Cells()
        {
            for(int offset=0;offset<Span;offset++)yield return (Column+offset,Row);
        }
    }
    public sealed class PanelScreen
    {
        public string Id{get;}
        public float Height{get;}
        public int Columns{get;}
        public IReadOnlyList<PanelSlot> Slots{get;}
        public PanelScreen(string id,float height,int columns,IReadOnlyList<PanelSlot> slots){Id=id;Height=height;Columns=columns;Slots=slots;}
        /// <summary>
        /// Throws when no slot has the name; call Has first to check.
        /// </summary>
        public PanelSlot this[string name]=>Slots.First(s=>s.Name==name);
        public bool Has(string name)=>Slots.Any(s=>s.Name==name);
    }
    public static class PanelLayout
    {
        public const float Width=370,Left=12,Inner=Width-2*Left,Top=62,Row=46,ButtonHeight=40,MinScale=.3f,Edge=24,TabHeight=Left*2+2,TabBetween=Left/2;
        public const int  PageSize=3*2,PickerColumns=PageSize;
        public const float DefaultLeft=.084f,DefaultTop=.392f;
        public static readonly string[] MainActions={"Bed","Stones","Map","Advanced"};
        static PanelSlot[] Header()=>new[]{new PanelSlot("Title",SlotKind.Text,new PanelRect(Left,4,270,30),-1,0,1),new PanelSlot("Brand",SlotKind.Text,new PanelRect(Left,31,270,20),-1,0,1)};
        public static PanelRect Tab(int index,int count)
        {
            if(count<=0||index<0||index>=count)throw new ArgumentOutOfRangeException(nameof(index));
            // Inner is 346 and the gaps are 6, so three tabs get width (346-12)/3, about 111.3,
            // and tab 1 starts at 12+117.3.
            float width=(Inner-TabBetween*(count-1))/count;
            return new PanelRect(Left+index*(width+TabBetween),Top,width,TabHeight);
        }
        public static PanelScreen Main(ProductPresentation product,IReadOnlyList<string> actions)
        {
            // Exactly four actions become rows 0 to 3, 46 pixels apart starting at 68, with Close
            // on row 4; every button spans all 4 columns.
            if(actions==null||actions.Count!=4)throw new ArgumentException("Main navigation is exact.",nameof(actions));
            var s=new List<PanelSlot>(Header());
            for(int i=0;i<4;i++)s.Add(new PanelSlot(actions[i],SlotKind.Button,new PanelRect(Left,68+i*Row,Inner,ButtonHeight),i,0,4));
            s.Add(new PanelSlot("Close",SlotKind.Button,new PanelRect(Left,252,Inner,ButtonHeight),4,0,4));
            return new PanelScreen("main",300,4,s);
        }
        public static PanelScreen Picker(int categories,int shown)
        {
            if(categories<1||categories>3)throw new ArgumentOutOfRangeException(nameof(categories));
            if(shown<0||shown>PageSize)throw new ArgumentOutOfRangeException(nameof(shown));
            var s=Header().ToList();
            // Tabs split the 6 grid columns: 1, 2 or 3 categories get spans of 6, 3 or 2.
            int span=PageSize/categories;
            for(int i=0;i<categories;i++)s.Add(new PanelSlot("Category"+i,SlotKind.Tab,Tab(i,categories),0,i*span,span));
            s.Add(new PanelSlot("Help",SlotKind.Text,new PanelRect(Left,96,Inner,64),-1,0,1));
            if(shown==0)s.Add(new PanelSlot("Empty",SlotKind.Text,new PanelRect(Left,168,Inner,48),-1,0,1));
            // Destinations fill rows 1 to shown, 39 pixels apart; the navigation row follows them
            // and Cancel sits one row below.
            for(int i=0;i<shown;i++)s.Add(new PanelSlot("Destination"+i,SlotKind.Button,new PanelRect(Left,168+i*39,Inner,34),1+i,0,PageSize));
            int nav=1+shown;
            // Previous, Next and Refresh take columns 0, 2 and 4 with span 2, so together they
            // cover the grid; the Page label is not focusable.
            s.Add(new PanelSlot("Previous",SlotKind.Button,new PanelRect(Left,409,Row,30),nav,0,2));
            s.Add(new PanelSlot("Page",SlotKind.Text,new PanelRect(74,409,100,30),-1,0,1));
            s.Add(new PanelSlot("Next",SlotKind.Button,new PanelRect(180,409,Row,30),nav,2,2));
            s.Add(new PanelSlot("Refresh",SlotKind.Button,new PanelRect(Width-126-Left,409,126,30),nav,4,2));
            s.Add(new PanelSlot("Cancel",SlotKind.Button,new PanelRect(Left,450,Inner,ButtonHeight),nav+1,0,PageSize));
            return new PanelScreen("picker",510,PageSize,s);
        }
        /// <summary>
        /// Keeps a 24 pixel edge and stays between 0.3 and 1: an 800 by 400 parent with height 510
        /// gives min(376/510, 776/370, 1), about 0.737.
        /// </summary>
        public static float Scale(float parentWidth,float parentHeight,float height)
            =>Math.Max(MinScale,Math.Min(1,Math.Min((parentHeight-Edge)/height,(parentWidth-Edge)/Width)));
        /// <summary>
        /// A panel wider or taller than the parent is pinned at 0 on that axis.
        /// </summary>
        public static (float X,float Y) Position(float ratioX,float ratioY,float parentWidth,float parentHeight,float scaledWidth,float scaledHeight)
        {
            float Clamp(float value,float min,float max)=>value<min?min:value>max?max:value;
            return(Clamp(ratioX*parentWidth,0,Math.Max(0,parentWidth-scaledWidth)),Clamp(ratioY*parentHeight,0,Math.Max(0,parentHeight-scaledHeight)));
        }
        /// <summary>
        /// Clamps the page into range: 13 items at page 5 give 3 pages, page 2 and 1 shown, while 0
        /// items give one page with none shown.
        /// </summary>
        public static (int PageCount,int Page,int Shown) Page(int count,int page)
        {
            int pages=Math.Max(1,(count+PageSize-1)/PageSize);
            int current=Math.Max(0,Math.Min(page,pages-1));
            return (pages,current,Math.Max(0,Math.Min(PageSize,count-current*PageSize)));
        }
    }
}
