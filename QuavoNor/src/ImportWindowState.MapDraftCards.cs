/*
 * Draws one scrollable grid of map-draft cards and turns clicks on it into draft commands or local
 * builder edits. DrawMapDraftCards works out columns and row height, opens a scroll view with
 * UiScroll, draws only the rows near the scroll position, and closes the view with UiEndScroll.
 * For each card it draws the frame, a fitted title, the price and the dust icon, then the flip,
 * cycle, builder-pick, remove or sell controls that the view flags call for. The fields
 * mapDraftSellOrder, mapDraftBuilderSelected and the hover fields carry choices and tooltip text
 * between frames. MapDraftMoneyButton draws a centred price label with icons over a plain button,
 * and it restores the style colour it changes.
 */
using System;
using System.Linq;
using System.Text.Json;
using UnityEngine;

namespace QuavoNor.DraftBridge;

internal sealed partial class ImportWindowState
{
    /// <summary>
    /// Draws every entry as a card cell. hand, sale and browse choose which overlays and controls
    /// appear. A builderSlot of 0 or more turns cards whose cardId is 0 into "+" slots and gives
    /// the sale view a remove action.
    /// </summary>
    void DrawMapDraftCards(Rect rect,JsonElement[] entries,ref Vector2 scroll,bool hand,float cardHeight,bool sale=false,bool browse=false,int builderSlot=-1)
    {
        // The fantasy layout rescales the height first, so the column count, row height and cell
        // layout all use the displayed size.
        if(FantasyWorkspace)
            cardHeight=(float)FantasyPolishLayout.DisplayCardHeight(cardHeight);
        // In the classic layout the scope is null, which using accepts; otherwise the price
        // typography is released when the method returns.
        using var priceScope=FantasyWorkspace?fantasyTheme!.Typography.Use(mapDraftPrice!):null;
        UiPanel(rect,PanelTheme.Panel,PanelTheme.Border);
        // Card hovers are ignored while mapDraftPopup holds any text.
        bool hoverable=mapDraftPopup==""&&Hover(rect,false);
        float viewWidth=rect.width-20;
        bool fantasyHand=FantasyWorkspace&&hand&&!browse;
        int Columns()=>FantasyWorkspace
            ?FantasyPolishLayout.CardColumns(viewWidth,cardHeight)
            :6;
        int displayColumns=Columns();
        // The fantasy hand may use its own column count, and its row starts come from
        // MapDraftHandGrid.RowStart rather than row times columns.
        if(fantasyHand)displayColumns=MapDraftHandGrid.Columns(displayColumns);
        // This is ceiling division. For example, 13 cards in 6 columns gives (13+5)/6 = 3 rows,
        // and 0 cards gives 0 rows.
        int rows=(entries.Length+displayColumns-1)/displayColumns;
        float rowHeight=(float)(FantasyWorkspace
            ?FantasyPolishLayout.CardRowHeight(cardHeight,hand||browse,hand||sale)
            :MapDraftCardLayout.RowHeight(cardHeight,hand||browse,sale));
        // No empty scroll range when every card fits.
        if(rows<=1&&rect.height>=rowHeight)scroll.y=0;
        // The content is never shorter than the panel less one pixel.
        float contentHeight=Math.Max(rect.height-1,rows*rowHeight);
        Rect viewRect=new(0,0,viewWidth,contentHeight);
        scroll=UiScroll(rect,scroll,viewRect,false,true,GUI.skin.horizontalScrollbar,scrollbar,GUI.skin.scrollView);
        var myPending=TradeJson.Items(TradeJson.Get(mapDraftData,"pending"));
        int my=TradeJson.Num(mapDraftData,"mySlot");
        var slots=TradeJson.Items(TradeJson.Get(mapDraftData,"slots"));
        // mySlot is read only when the seat index is valid and there are exactly two slots;
        // otherwise it stays default.
        JsonElement mySlot=my>=0&&slots.Length==2?slots[my]:default;
        // Only nearby rows are drawn. With scroll.y 250, a row height of 100 and a panel 300 high,
        // firstRow is 2 and lastRow is 7. With 6 columns that covers indices 12 up to min(length,
        // 42). The +2 covers rows that are only partly visible.
        int firstRow=Math.Max(0,(int)(scroll.y/rowHeight));
        int lastRow=firstRow+(int)(rect.height/rowHeight)+2;
        int first=fantasyHand?MapDraftHandGrid.RowStart(entries.Length,displayColumns,firstRow)
            :firstRow*displayColumns;
        int last=fantasyHand?MapDraftHandGrid.RowStart(entries.Length,displayColumns,lastRow)
            :Math.Min(entries.Length,lastRow*displayColumns);
        for(int index=first;index<last;index++)
        {
            var entry=entries[index];
            // The key holds room, seat and card uid for hand cards, or room and catalog group when
            // browsing, so each card keeps its own flip state.
            string flipKey=mapDraftRoomCode+(browse?":catalog:":":hand:"+my+":")
                +(browse?TradeJson.Str(entry,"group"):TradeJson.Str(entry,"uid"));
            // Pool and sale cards skip the flip state and use a fixed frame of their cardId.
            var presentation=hand||browse?MapDraftFlipFrame(flipKey,TradeJson.Num(entry,"cardId")):
                new MapDraftFlipFrame(TradeJson.Num(entry,"cardId"),1,false);
            var card=MapDraftCard(presentation.Face);
            // A hand card's pending choice is found by matching its order.
            var pendingEntry=hand?Array.Find(myPending,p=>TradeJson.Num(p,"order")==TradeJson.Num(entry,"order")):default;
            string mode=TradeJson.Str(pendingEntry,"mode"); // ban or pick
            // In the sale view the card picked for selling is marked like a ban.
            if(sale&&TradeJson.Num(entry,"order")==mapDraftSellOrder)mode="ban";
            // Cards already chosen in the builder show as picks.
            if(browse&&new System.Collections.Generic.HashSet<int>(mapDraftBuilderSelected.Values).Contains(TradeJson.Num(entry,"cardId")))mode="pick";
            var targetCell=WorkspaceCardLayout(viewWidth,entries.Length,index,cardHeight,hand||browse,sale,displayColumns,browse);
            Rect localRect=ToRect(targetCell.Card);
            // An empty builder slot draws only a "+" button, which opens the browser for that
            // slot.
            if(builderSlot>=0&&TradeJson.Num(entry,"cardId")==0)
            {
                if(Click(localRect,"+",button))OpenMapDraftBrowser(builderSlot);
                continue;
            }
            // crown marks two-sided cards. The select hits below use it to ignore clicks while the
            // flip button is hovered.
            bool crown=(hand||browse)&&TradeJson.Items(TradeJson.Get(entry,"sides")).Length==2;
            Rect selectionRect=(hand||sale||(browse&&mapDraftBuilderSlot>=0))
                ?ToRect(targetCell.Selection):localRect;
            if(hand||sale||(browse&&mapDraftBuilderSlot>=0))
            {
                if(mode.Length>0)
                {
                    // Picks are drawn green and any other mode red.
                    var background=PanelTheme.Rgb(mode=="pick"?0x245d35:0x742b2b);
                    var border=PanelTheme.Rgb(mode=="pick"?0x4aa567:0xbf5d5d);
                    if(!FantasyWorkspace)
                        UiPanel(selectionRect,background,border);
                    if(hand)
                    {
                        // mapDraftSelection is shared, so its colour is saved here and put back
                        // after the caption.
                        var selectionText=mapDraftSelection!.normal.textColor;
                        if(FantasyWorkspace)
                            mapDraftSelection.normal.textColor=mode=="pick"
                                ?FantasyTheme.Success:FantasyTheme.Error;
                        DrawSingleLine(ToRect(targetCell.Caption),
                            T(mode=="pick"?"map_draft_buy":"map_draft_discard"),mapDraftSelection);
                        mapDraftSelection.normal.textColor=selectionText;
                    }
                }
            }
            // The art viewport and content rect come from MapDraftFlipGeometry, using the frame
            // width from the flip presentation.
            var flip=MapDraftFlipGeometry.At(localRect.x,localRect.y,localRect.width,localRect.height,
                presentation.Width);
            Rect artRect=new((float)flip.Viewport.X,(float)flip.Viewport.Y,(float)flip.Viewport.Width,(float)flip.Viewport.Height);
            // Cells narrower than 24 px get a plain panel instead of the full frame.
            if(artRect.width>=24)DrawMapDraftCardFrame(artRect,mode,TradeJson.Num(card,"cost"));
            else UiPanel(artRect,PanelTheme.Panel,PanelTheme.Gold);
            if(FantasyWorkspace)
                fantasyTheme.BeginGroupClip(artRect);
            // Inside the group localRect is replaced by content coordinates. The finally block
            // always ends the group and clip and restores the cell rect for the controls below.
            GUI.BeginGroup(artRect,GUIContent.none,linkHit!);
            Rect cardRect=localRect;
            try
            {
                localRect=new((float)flip.Content.X,(float)flip.Content.Y,(float)flip.Content.Width,(float)flip.Content.Height);
                // The price keeps clear either the measured width of the cost text plus 2 px
                // (fantasy) or a fixed 36 px.
                float priceClearance=FantasyWorkspace
                    ?mapDraftPrice!.CalcSize(new GUIContent(TradeJson.Num(card,"cost").ToString())).x+2
                    :36;
                var content=WorkspaceCardContent(localRect.width,localRect.height,priceClearance);
                Rect title=FantasyWorkspace
                    ?new(localRect.x+(float)content.Title.X,localRect.y+(float)content.Title.Y,
                        (float)content.Title.Width,(float)content.Title.Height)
                    :new(localRect.x+8,localRect.y+14,localRect.width-16,Math.Max(10,localRect.height-42));
                int titleSize=mapDraftCardTitle!.fontSize;
                string titleText=MapDraftText(card,"name");
                if(FantasyWorkspace)
                {
                    // The font shrinks by at most two points, never below 12, while the wrapped
                    // title is taller than its box. Words are then cut to the lines that fit; a
                    // box 40 high at size 14 allows 40/18 = 2 lines.
                    while(mapDraftCardTitle.fontSize>Math.Max(12,titleSize-2)&&
                        WorkspaceParagraph(titleText,title.width,mapDraftCardTitle).Height>title.height)
                        mapDraftCardTitle.fontSize--;
                    int titleLines=Math.Max(1,(int)(title.height/(mapDraftCardTitle.fontSize+4)));
                    titleText=TextFit.Words(titleText,title.width,titleLines,
                        text=>mapDraftCardTitle.CalcSize(new GUIContent(text)).x);
                }
                else
                {
                    // The classic title shrinks down to size 8. If it still overflows, it is cut
                    // to one line when the box is under 22 px high, else to two lines.
                    while(mapDraftCardTitle.fontSize>8&&mapDraftCardTitle.CalcHeight(new GUIContent(WrapText(
                        titleText,title.width,mapDraftCardTitle.fontSize,10)),title.width)>title.height)
                        mapDraftCardTitle.fontSize--;
                    if(mapDraftCardTitle.CalcHeight(new GUIContent(WrapText(titleText,title.width,
                        mapDraftCardTitle.fontSize,10)),title.width)>title.height)
                        titleText=title.height<22?TextFit.SingleLine(titleText,title.width,
                            text=>mapDraftCardTitle.CalcSize(new GUIContent(text)).x)
                            :TextFit.TwoLines(titleText,title.width,
                                text=>mapDraftCardTitle.CalcSize(new GUIContent(text)).x);
                }
                UiText(title,new(FantasyWorkspace?titleText:WrapText(titleText,title.width,
                    mapDraftCardTitle.fontSize,10)),mapDraftCardTitle);
                // The title style is shared by every card, so its size is reset after each one.
                mapDraftCardTitle.fontSize=titleSize;
                Rect priceRect=FantasyWorkspace
                    ?new(localRect.x+(float)content.Price.X,localRect.y+(float)content.Price.Y,
                        (float)content.Price.Width,(float)content.Price.Height)
                    :new(localRect.x+8,localRect.yMax-24,localRect.width-33,19);
                DrawSingleLine(priceRect,TradeJson.Num(card,"cost").ToString(),mapDraftPrice);
                // The dust icon is drawn only when its texture exists.
                if(mapDraftDust!=null)GUI.DrawTexture(FantasyWorkspace
                    ?new Rect(localRect.x+(float)content.Dust.X,localRect.y+(float)content.Dust.Y,
                        (float)content.Dust.Width,(float)content.Dust.Height)
                    :new Rect(localRect.xMax-24,localRect.yMax-25,18,18),mapDraftDust,ScaleMode.ScaleToFit,true);
            }
            finally
            {
                GUI.EndGroup();
                if(FantasyWorkspace)
                    fantasyTheme.EndGroupClip();
                localRect=cardRect;
            }
            if(FantasyWorkspace)
            {
                // A blocked hand card shows "unavailable" first; in the sale view a selected card
                // shows the sale caption and the rest show "owned".
                string indicator=hand&&TradeJson.Yes(entry,"buyBlocked")?T("fantasy_card_unavailable")
                    :sale&&mode.Length>0?T("fantasy_card_sale")
                    :sale?T("fantasy_card_owned"):"";
                if(indicator.Length>0)DrawSingleLine(ToRect(targetCell.Caption),indicator,mapDraftSelection!);
            }
            if(TradeJson.Yes(card,"always_revealed"))
            {
                // The eye's position comes from the content layout with a fixed 36 px clearance,
                // not the measured price width.
                var indicatorRect=WorkspaceCardContent(localRect.width,localRect.height,36).Indicator;
                DrawMapDraftEye(FantasyWorkspace
                    ?new Rect(localRect.x+(float)indicatorRect.X,localRect.y+(float)indicatorRect.Y,18,10)
                    :new Rect(localRect.xMax-26,localRect.y+7,18,10));
            }
            // The tooltip starts with "#id. description" and adds notes for cards costing exactly
            // 50, always-revealed cards and blocked hand cards.
            if(hoverable&&Hover(localRect,false))
            {
                mapDraftHoverCard=card;
                mapDraftHover=$"#{TradeJson.Num(card,"id")}. {MapDraftText(card,"description")}";
                if(TradeJson.Num(card,"cost")==50)
                    mapDraftHover+="\n\n"+T("map_draft_diamond");
                if(TradeJson.Yes(card,"always_revealed"))
                    mapDraftHover+="\n\n"+T("map_draft_card_visible");
                if(hand&&TradeJson.Yes(entry,"buyBlocked"))
                    mapDraftHover+="\n\n"+T("map_draft_pool_blocked");
            }
            if((hand||browse)&&TradeJson.Items(TradeJson.Get(entry,"sides")).Length==2)
            {
                // Hovering the flip button swaps the card tooltip for the flip hint.
                if(FantasyWorkspace&&Hover(ToRect(targetCell.Flip),false))
                {
                    mapDraftHoverCard=default;mapDraftHover=T("map_draft_flip");
                }
                bool enabled=GUI.enabled;
                // Flipping waits for any running flip animation. In the hand it also stops once
                // this seat is confirmed or ended.
                GUI.enabled=enabled&&!presentation.Active&&
                    (browse||(!TradeJson.Yes(mySlot,"confirmed")&&!TradeJson.Yes(mySlot,"ended")));
                bool pressed=FantasyWorkspace
                    ?fantasyTheme.FlipButton(ToRect(targetCell.Flip),button,"card-flip:"+flipKey)
                    :Click(ToRect(targetCell.Flip),T("map_draft_flip"),button);
                if(pressed)
                {
                    // Browse flips are handled locally. Hand flips are sent as a command with the
                    // card uid.
                    if(browse)FlipMapDraftBrowse(entry);
                    else MapDraftCommand(new{type="flip",cardUid=TradeJson.Str(entry,"uid")});
                }
                GUI.enabled=enabled;
            }
            if(hand)
            {
                bool enabled=GUI.enabled;
                // The cycle hit is active only when nothing is animating and the seat is still
                // open. Also, the card must either hold a mode already or fewer than two choices
                // may be pending; with two pending, only those two cards can be cycled.
                GUI.enabled=enabled&&!(crown&&Hover(ToRect(targetCell.Flip),false))&&
                    !presentation.Active&&
                    !TradeJson.Yes(mySlot,"confirmed")&&!TradeJson.Yes(mySlot,"ended")&&
                    (mode.Length>0||myPending.Length<2);
                bool pressed=UiHit(selectionRect,GUIContent.none,linkHit!,
                    "cycle:"+TradeJson.Str(entry,"uid"),mode.Length>0?FantasyCue.Selection:FantasyCue.Choice);
                if(pressed)MapDraftCommand(new{type="cycle",cardUid=TradeJson.Str(entry,"uid")});
                GUI.enabled=enabled;
            }
            if(browse&&mapDraftBuilderSlot>=0)
            {
                bool enabled=GUI.enabled;
                // Picking is off for groups that BuilderOwnsGroup reports.
                GUI.enabled=enabled&&!(crown&&Hover(ToRect(targetCell.Flip),false))
                    &&!presentation.Active
                    &&!BuilderOwnsGroup(TradeJson.Num(entry,"group"));
                bool pressed=UiHit(localRect,GUIContent.none,linkHit!,
                    "card:"+(browse?"catalog:"+TradeJson.Num(entry,"group"):
                        "owned:"+TradeJson.Num(entry,"order")),FantasyCue.Choice);
                if(pressed)
                {
                    // Selections are keyed by group, so each group holds one card, and clicking it
                    // again removes it.
                    int builderGroup=TradeJson.Num(entry,"group");
                    if(mapDraftBuilderSelected.ContainsKey(builderGroup))
                        mapDraftBuilderSelected.Remove(builderGroup);
                    else
                        mapDraftBuilderSelected[builderGroup]=TradeJson.Num(entry,"cardId");
                }
                GUI.enabled=enabled;
            }
            // In builder sale views a click toggles mapDraftSellOrder, with 0 meaning nothing
            // selected. The selected card's Remove saves that slot's picks without it and then
            // clears the selection.
            if(sale&&builderSlot>=0)
            {
                bool pressed=UiHit(localRect,GUIContent.none,linkHit!,
                    "card:"+(browse?"catalog:"+TradeJson.Num(entry,"group"):
                        "owned:"+TradeJson.Num(entry,"order")),FantasyCue.Choice);
                if(pressed)mapDraftSellOrder=mapDraftSellOrder==TradeJson.Num(entry,"order")
                    ?0:TradeJson.Num(entry,"order");
                if(TradeJson.Num(entry,"order")==mapDraftSellOrder
                    &&Click(ToRect(targetCell.Caption),T("map_draft_builder_remove"),button))
                {
                    SaveMapDraftBuilder(builderSlot,
                        TradeJson.Items(TradeJson.Get(slots[builderSlot],"picks"))
                        .Where(p=>TradeJson.Num(p,"order")!=mapDraftSellOrder)
                        .Select(p=>TradeJson.Num(p,"cardId")).ToArray());
                    mapDraftSellOrder=0;
                }
            }
            else if(sale)
            {
                bool enabled=GUI.enabled;
                // Selling is off once this seat has ended or the settings mark a sandbox.
                GUI.enabled=enabled&&!TradeJson.Yes(mySlot,"ended")
                    &&!TradeJson.Yes(TradeJson.Get(mapDraftData,"settings"),"sandbox");
                bool pressed=UiHit(localRect,GUIContent.none,linkHit!,
                    "card:"+(browse?"catalog:"+TradeJson.Num(entry,"group"):
                        "owned:"+TradeJson.Num(entry,"order")),FantasyCue.Choice);
                if(pressed)mapDraftSellOrder=mapDraftSellOrder==TradeJson.Num(entry,"order")
                    ?0:TradeJson.Num(entry,"order");
                // The sell button shows MapDraftCardEconomy.Resale of the cost and sends the
                // chosen pick order.
                if(TradeJson.Num(entry,"order")==mapDraftSellOrder&&MapDraftMoneyButton(ToRect(targetCell.Caption),
                    T("map_draft_sell",MapDraftCardEconomy.Resale(TradeJson.Num(card,"cost"))),"",false))
                    MapDraftCommand(new{type="sell",pickOrder=mapDraftSellOrder});
                GUI.enabled=enabled;
            }
            // Disabled entries are dimmed with a 72% black overlay drawn after their controls.
            if(TradeJson.Yes(entry,"disabled"))
            {
                var color=GUI.color;
                GUI.color=new(0,0,0,.72f);
                GUI.DrawTexture(localRect,Texture2D.whiteTexture);
                GUI.color=color;
            }
        }
        // The empty-list message is drawn inside the scroll view.
        if(entries.Length==0)UiText(new(8,8,viewWidth-16,30),new(T("map_draft_no_cards")),mapDraftSmall);
        UiEndScroll(GUI.enabled);
    }
    /// <summary>
    /// The button is drawn with an empty label, and its text and icons are laid over it. The return
    /// value is the click result.
    /// </summary>
    bool MapDraftMoneyButton(Rect rect,string text,string suffix="",bool primary=false)
    {
        bool clicked=Click(rect,"",button,primary);
        float textWidth=button.CalcSize(new(text)).x;
        float suffixWidth=suffix.Length>0?button.CalcSize(new(suffix)).x+24:0;
        // The whole row is centred on the button: text, a 24 px slot with the 20 px dust icon,
        // then any suffix. For example, with text 60 wide, no suffix and a centre at 100, left is
        // 100 - 84/2 = 58.
        float left=rect.center.x-(textWidth+24+suffixWidth)/2;
        float iconY=rect.center.y-10;
        var color=button.normal.textColor;
        // Text is muted when disabled, dark on primary buttons and cream otherwise. The original
        // colour is restored before returning.
        button.normal.textColor=!GUI.enabled?FantasyWorkspace?FantasyTheme.Muted:PanelTheme.Muted:
            primary?PanelTheme.Rgb(0x100c07):PanelTheme.Cream;
        UiText(new(left,rect.y,textWidth,rect.height),new(text),button);
        if(mapDraftDust!=null)GUI.DrawTexture(new(left+textWidth+3,iconY,20,20),mapDraftDust,ScaleMode.ScaleToFit,true);
        if(suffix.Length>0)
        {
            UiText(new(left+textWidth+24,rect.y,suffixWidth-24,rect.height),new(suffix),button);
            // The gold icon sits at the right end of the suffix span.
            DrawTradeImages(new(left+textWidth+24+suffixWidth-23,iconY,20,20),"gold","gold");
        }
        button.normal.textColor=color;
        return clicked;
    }
}
