/*
 * Draws the trading side of a draft window with Unity's immediate-mode GUI: the two players' money
 * and confirmed picks, the pool of choices for the current phase, a status line and the move log.
 * Each draw method reads room and slot data straight from JSON on every frame. Between frames they
 * keep only scroll offsets, the selected choice values and the hovered label. Selections made in
 * the pool go into tradeSelected, and the pool, log and status line write the hover text into
 * tradeHover. The shared label styles are changed only for the duration of a draw call and then
 * restored, so later widgets see them unchanged.
 */
using System.Net.Http;
using System.Text.Json;
using System.Collections.Concurrent;
using UnityEngine;

namespace QuavoNor.DraftBridge;

/// <summary>Shared draft/trade window state and section layout.</summary>
internal sealed partial class ImportWindowState {
    public ImportWindowState() {
        // The HTTP client does not follow redirects, and any request fails after twelve seconds.
        http=new(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(12)};
        motion=new();pointerCapture=new();contactIcons=new();
        // Every field starts with a non-null value, so draw code can read strings and collections
        // without null checks.
        baseId=DraftFormat.DefaultBaseId;bases=[];settingsId=1;settingsChoices=[];
        names=new GameDisplayNames(1,[],[]);query=new();status="";results=[];selected=-1;
        lifetime=new();updateStatus="update_latest";lastUpdateCheck=DateTime.MinValue;
        sliderDragId="";fantasyTheme=new();fantasyHint="";
        workspaceTooltip=new();workspaceControlIds=new();workspaceDensity=1;workspaceTextScale=1;
        workspaceCaptions=new();workspaceParagraphs=new();workspaceCardContent=new();workspacePlayers=new();workspaceCards=new();
        tooltipAnchor=new();feedbackTradeSignature="";feedbackDraftRevision="";feedbackCopyKey="";
        // generationBans, mapDraftTokens and tradeSeats compare keys ordinally, so lookups are
        // exact and case-sensitive.
        artifactDisplay=[];generationBase="";generationBans=new(StringComparer.Ordinal);generationArtifacts=[];generationError="";
        importSummaries=new();importSummaryErrors=new();importSummaryCode="";importSummaryKey="";
        inputCaretId="";inputDragId="";inputOffsets=new();
        mapDraftFlips=new();mapDraftVisualFlips=new();mapDraftBuilderSlot=-1;mapDraftBuilderSelected=new();
        mapDraftBrowseDeck="Default";mapDraftBrowseFaces=new();mapDraftBrowseEntries=[];
        mapDraftSelectedHistory="";mapDraftHeaderHint="";mapDraftPopup="";mapDraftHover="";mapDraftPopupHint="";
        mapDraftPicksExpansion=new();mapDraftDefinitions=new();
        mapDraftBidQuery="";mapDraftSelectedBid="";mapDraftRoomQuery="";mapDraftBidResults=[];mapDraftHistoryOwner=-1;
        mapDraftSnapshots=new();mapDraftTempoCompensation=true;
        mapDraftRoomCode="";mapDraftNotice="";mapDraftInvitation="";mapDraftTokens=new(StringComparer.Ordinal);
        mapDraftBase=DraftFormat.DefaultBaseId;mapDraftAutosave=new();
        mapDraftDustText="100";mapDraftChoicesText="4";mapDraftTimerText=40.ToString();mapDraftTimerEnabled=true;mapDraftDeck="Default";
        fantasyRulesFocus=-1;fantasyRulesLanguage="";fantasyRuleWidth=-1;fantasyRuleFont=-1;
        // This 0.18-second duration matches the fade window that DrawRoomPool applies when the
        // pool changes.
        draftVisualMotion=new(){Duration=.18};
        tradeCode="";tradeNick="";tradeKey="";tradeNotice="";tradePassword="";tradeStateSignature="";
        tradeSelected=new();tradeSelectionScope="";tradeTyping="";tradeInputs=new();tradePreset=-1;
        tradeSeats=new(StringComparer.Ordinal);tradeImageAppeared=new();tradeMoney=new();
        tradePoolSignature="";tradeBidScope="";tradeHover="";tradeRenderedCode="";
    }

    /// <summary>
    /// Splits the rect into two halves, one column per player, so it expects two players and a
    /// confirmed array at least as long as players. Example: with a width of 400 and d=1, each
    /// column is 188 wide and each of its three image slots is 38 square, centred in a slot about
    /// 62.7 wide.
    /// </summary>
    private void DrawParticipantsSummary(Rect rect,float d,TradingParticipant[] players,bool[] confirmed,string scope) {
        // Fantasy owns the layout twins but does not inherit the classic preview ownership.
        if(FantasyWorkspace){DrawFantasyParticipants(rect,d,players,confirmed,scope);return;}
        UiPanel(rect,PanelTheme.Panel,PanelTheme.Border);
        // The small style is created once and then follows the label size at three points smaller,
        // never below 7.
        tradeSmallStyle??=PanelTheme.Style(10,false);tradeSmallStyle.fontSize=Math.Max(7,label.fontSize-3);
        for(var index=0;index<players.Length;index++){var player=players[index];var x=rect.x+6+(rect.width/2*index);var width=rect.width/2-12;var y=rect.y+3*d;
            DrawSingleLine(new(x,y,width*.65f,17*d),(confirmed[index]?"✓ ":"")+player.Name,tradeSmallStyle);
            // Each money key joins the scope, the field and the role, which keeps the net and
            // balance figures of both players separate.
            TradeMoney(new(x+width*.65f,y,width*.35f,17*d),player.Net,scope+"net:"+player.Role,true);
            DrawSingleLine(new(x,y+18*d,width*.32f,18*d),T("trade_available"),tradeSmallStyle);
            TradeMoney(new(x+width*.32f,y+18*d,width*.68f,18*d),player.Balance,scope+"balance:"+player.Role);
            string[] values={player.Color,player.Faction,player.Hero};string[] kinds={"color","faction","hero"};
            // Centered and deliberately modest: mixed color/faction/
            // hero filling 64px images starved the gaps
            float imageSize=Math.Min(38*d,width/3-4);
            for(var image=0;image<3;image++){var rectangle=new Rect(x+(image*width/3)+(width/3-imageSize)/2,y+38*d,imageSize,imageSize);if(values[image].Length>0){
                DrawTradeImages(rectangle,values[image],kinds[image]);if(Hover(rectangle))tradeHover=TradeAssetName(values[image],kinds[image]);
            }else{UiPanel(rectangle,PanelTheme.Background,PanelTheme.Border);UiText(rectangle,new("?"),button);}}
        }
    }
    /// <summary>
    /// Chooses what the pool area shows from the room status first and the slot status second. The
    /// cases are the lobby details, a completion message, a bidding preview, the phase's choices,
    /// or a fallback pool drawn from the slot JSON.
    /// </summary>
    private void DrawRoomPool(Rect rect,TradingPhase phase,JsonElement slot,JsonElement room,string status,
        string role,float d){
        UiPanel(rect,PanelTheme.Panel,PanelTheme.Border);
        var type=TradeJson.Str(slot,"type");TradeChoice[] choices=phase.Choices;
        if(status is "waiting" or "full"){
            var settings=TradeJson.Get(room,"settings");
            DrawSingleLine(new(rect.x+6,rect.y+4,rect.width-12,20*d),TradeJson.Str(settings,"presetName"),heading);
            // The nickname field, and the password field when the room is locked, appear only to a
            // viewer who has no role yet while the room is still waiting. Both are disabled while
            // a command is in flight, and GUI.enabled is restored afterwards.
            if(role.Length==0&&status=="waiting"){
                var enabled=GUI.enabled;GUI.enabled=enabled&&!TradingCommandBusy;var labelWidth=Math.Min(90*d,rect.width*.3f);var h=26*d;
                DrawSingleLine(new(rect.x+5,rect.y+26*d,labelWidth,h),T("trade_nick"),tradeSmallStyle);
                tradeNick=TradeLobbyInput(new(rect.x+labelWidth+8,rect.y+26*d,rect.width-labelWidth-14,h),"trade_nick",tradeNick,50);
                if(TradeJson.Yes(room,"is_locked")){DrawSingleLine(new(rect.x+5,rect.y+55*d,labelWidth,h),T("trade_password"),tradeSmallStyle);
                    tradePassword=TradeLobbyInput(new(rect.x+labelWidth+8,rect.y+55*d,rect.width-labelWidth-14,h),"trade_password",tradePassword,10);}
                GUI.enabled=enabled;
            }else{var types=TradeJson.Items(TradeJson.Get(settings,"slots")).Select(s=>T("trade_phase_"+TradeJson.Str(s,"type"))).ToArray();
                var y=rect.y+28*d;
                if(FantasyWorkspace){
                    DrawLabel(new(rect.x+14*d,y,rect.width-28*d,rect.height-32*d),
                        string.Join(" · ",types),tradeSmallStyle);
                    if(Hover(rect))tradeHover=TradeJson.Str(settings,"presetName")+"\n"+string.Join("\n",types);
                    return;
                }
                // The classic layout lists at most five slot types and stops as soon as the next
                // 18-pixel line would pass the bottom of the rect.
                foreach(var text in types.Take(5)){
                    DrawSingleLine(new(rect.x+6,y,rect.width-12,18*d),text,tradeSmallStyle);
                    y+=18*d;if(y+18*d>rect.yMax)break;
                }
            }
            return;
        }
        if(status=="completed"){
            // heading is a shared style, so its alignment is centred only for this label and then
            // put back.
            var alignment=heading.alignment;heading.alignment=TextAnchor.MiddleCenter;
            DrawSingleLine(new(rect.x+6,rect.y+(rect.height-26*d)/2,rect.width-12,26*d),T("trade_completed"),heading);
            heading.alignment=alignment;return;
        }
        var bidding=TradeJson.Str(slot,"status") is "bidding" or "refreshing";
        // While a slot is bidding or refreshing, the pool becomes a preview built from the slot
        // itself. These choices have an empty Action, so their cells cannot be clicked. For hero
        // slots, only the first hero of each pair is shown.
        if(bidding){
            if(type=="color")choices=[new("red","color",""),new("blue","color","")];
            else if(type is "factions" or "strike_factions")choices=TradeJson.Items(TradeJson.Get(slot,"factions")).Select(v=>new TradeChoice(TradeJson.Str(v),"faction","")).ToArray();
            else choices=TradeJson.Items(TradeJson.Get(slot,"heroPairs")).Select(v=>new TradeChoice(TradeJson.Str(TradeJson.Items(v).FirstOrDefault()),"hero","")).ToArray();
        }
        if(choices.Length==0){ 
            if(TradeJson.Str(slot,"status")=="striking")choices=TradeJson.Items(TradeJson.Get(TradeJson.Get(slot,"strikeState"),"pool")).Select(v=>new TradeChoice(TradeJson.Str(v),type=="strike_factions"?"faction":"hero","")).ToArray();
            else if(type=="draft_factions")choices=TradeJson.Items(TradeJson.Get(TradeJson.Get(slot,"factionsDraft"),"pool")).Select(v=>new TradeChoice(TradeJson.Str(v),"faction","")).ToArray();
            else if(type.StartsWith("random_",StringComparison.Ordinal)&&role.Length>0){var value=TradeJson.Str(TradeJson.Get(slot,"randomState"),role+"Value");if(value.Length>0)choices=[new(value,type=="random_faction"?"faction":"hero","")];}
        }
        if(choices.Length==0){DrawSingleLine(new(rect.x+8,rect.y+8,rect.width-16,24*d),T("trade_wait"),label);return;}
        // Compact mode gives each of at most two choices its own full-height column during bidding
        // or choosing.
        var compact=choices.Length<=2&&(bidding||TradeJson.Str(slot,"status")=="choosing");
        // Outside compact mode, the column count is the usable width divided by the cell width,
        // clamped to 2 to 4. Example: a width of 400 with d=1 gives 380/82 = 4.6, so 4 columns.
        var column=compact?choices.Length:Math.Clamp((int)((rect.width-20)/Math.Max(64,82*d)),2,4);
        var cellHeight=compact?rect.height-4:(FantasyWorkspace?92f:68f)*d;
        var contentWidth=rect.width-18;
        var rows=Math.Ceiling((double)choices.Length/column);
        // The content is at least as tall as the rect, and the vertical scrollbar is requested
        // only outside compact mode.
        tradePoolScroll=UiScroll(rect,tradePoolScroll,
            new(0,0,contentWidth,(float)Math.Max(rect.height,rows*cellHeight)),false,!compact,
            GUI.skin.horizontalScrollbar,scrollbar,GUI.skin.scrollView);
        var poolColor=GUI.color;
        // Alpha rises from 0.2 to full over 0.18 seconds after tradePoolChanged. The original
        // GUI.color is restored after the loop.
        var poolFade=(float)Math.Clamp((Now-tradePoolChanged)/.18,.2,1);
        GUI.color=new(poolColor.r,poolColor.g,poolColor.b,poolColor.a*poolFade);
        for(var i=0;i<choices.Length;i++){var choice=choices[i];
            var cell=new Rect(i%column*contentWidth/column,i/column*cellHeight,contentWidth/column-3,cellHeight-3);
            // virtualize the refreshed hero pool too
            if(cell.yMax<tradePoolScroll.y||cell.y>tradePoolScroll.y+rect.height)continue;
            var selected=tradeSelected.Contains(choice.Value);
            if(FantasyWorkspace)fantasyTheme.FantasyCard(cell,selected?FantasyTheme.Gold:FantasyTheme.Metadata,selected);
            // Choices whose action contains "ban", or equals "strike", are marked as denials with
            // the error colour and a × marker. All other choices get the success colour and a ✓.
            var deny=choice.Action.Contains("ban",StringComparison.Ordinal)||choice.Action=="strike";
            var selectedColor=deny?FantasyWorkspace?FantasyTheme.Error:PanelTheme.UpdateRed:
                FantasyWorkspace?FantasyTheme.Success:PanelTheme.CurrentGreen;
            // The image is never smaller than 18 pixels. It also leaves ten pixels of horizontal
            // margin, and room below it for the name.
            var size=Math.Max(18,Math.Min(cell.width-10,compact?Math.Min(90*d,cell.height-22*d):cell.height-18*d));
            var imageRect=new Rect(cell.x+(cell.width-size)/2,cell.y+(compact?(cell.height-size-17*d)/2:3),size,size);
            DrawTradeImages(imageRect,choice.Value,choice.Kind);
            var name=TradeAssetName(choice.Value,choice.Kind);
            // Alignment and text colour of the shared small style are saved here and restored
            // right after the name is drawn.
            var labelAlignment=tradeSmallStyle.alignment;var labelColor=tradeSmallStyle.normal.textColor;
            tradeSmallStyle.alignment=TextAnchor.MiddleCenter;
            if(selected)tradeSmallStyle.normal.textColor=selectedColor;
            DrawSingleLine(new(cell.x+3,imageRect.yMax+1,cell.width-6,16*d),name,tradeSmallStyle);
            tradeSmallStyle.alignment=labelAlignment;
            tradeSmallStyle.normal.textColor=labelColor;
            if(selected){PanelTheme.Fill(new(imageRect.x,imageRect.yMax,imageRect.width,2),selectedColor);
                var markerColor=label.normal.textColor;label.normal.textColor=selectedColor;
                UiText(new(cell.x+2,cell.y,14*d,16*d),new(deny?"×":"✓"),label);
                label.normal.textColor=markerColor;
            }
            var enabled=GUI.enabled;GUI.enabled=enabled&&!TradingCommandBusy&&choice.Action.Length>0;
            // The hit id includes the phase index and the choice value, so identical values in
            // different phases get different controls.
            if(UiHit(cell,new(""),linkHit,"trade-choice:"+phase.Index+":"+choice.Value,
                selected?FantasyCue.Deselect:FantasyCue.Select,highlight:true)){
                tradeTyping="";typing=false;
                // In multi-select phases a click toggles the value, and a new value is added only
                // while fewer than Multi values are selected. Otherwise the click works as a
                // single-select toggle: clicking the current choice clears the selection, and
                // clicking another choice replaces it.
                if(phase.Multi>0){if(!tradeSelected.Remove(choice.Value)&&tradeSelected.Count<phase.Multi)tradeSelected.Add(choice.Value);}
                else {var wasSelected=tradeSelected.Contains(choice.Value);tradeSelected.Clear();
                    if(!wasSelected)tradeSelected.Add(choice.Value);}
            }
            GUI.enabled=enabled;
            if(Hover(cell))tradeHover=name;
        }
        GUI.color=poolColor;UiEndScroll(GUI.enabled);
    }
    /// <summary>
    /// Sizes the status font from the workspace density or the rect height. It then draws the text
    /// on one line when the rect is short, or on two lines otherwise.
    /// </summary>
    private void DrawTradeStatus(Rect rect,string text) {
        tradeStatusStyle??=PanelTheme.Style(10,false);
        tradeStatusStyle.fontSize=FantasyWorkspace
            ?Math.Max(9,(int)(14*workspaceDensity))
            :Math.Max(7,Math.Min(label.fontSize,(int)(rect.height*.4f)));
        // The Fantasy text colour shows an error when the endpoint is unavailable or the text
        // starts with the translated error prefix, and an active colour while a command is busy.
        if(FantasyWorkspace)tradeStatusStyle.normal.textColor=
            !PluginEndpoint.Available||text.StartsWith(T("trade_error"),StringComparison.Ordinal)?FantasyTheme.Error:
            TradingCommandBusy?FantasyTheme.Active:FantasyTheme.Text;
        if(FantasyWorkspace&&Hover(rect))fantasyHint=text;
        // Example: in Fantasy at density 1 the font is 14, so a rect shorter than 37.8 pixels gets
        // a single fitted line. Classic mode switches to a single line below 18 pixels.
        var displayed=rect.height<(FantasyWorkspace?tradeStatusStyle.fontSize*2.7f:18f)?
            TextFit.SingleLine(text,rect.width,StatusLineWidth):TextFit.TwoLines(text,rect.width,StatusWrapWidth);
        UiText(rect,new(displayed),tradeStatusStyle);
    }
    /// <summary>
    /// Lists log entries in fixed-height rows and draws only the rows near the scroll position.
    /// </summary>
    private void DrawTradeLog(Rect rect,JsonElement state,JsonElement room,float d) {
        UiPanel(rect,PanelTheme.Panel,PanelTheme.Border);
        var log=TradeJson.Items(TradeJson.Get(state,"log"));var rowHeight=24*d;
        var contentWidth=rect.width-18;
        // Tiny new-message fade; close enough to bottom
        if(log.Length!=tradeLogCount){
            // When the entry count changes, the view jumps to the new bottom only if it was within
            // one row of the old bottom. Example: with 24-pixel rows, 20 old entries and a height
            // of 200, the old bottom is at 280, so any offset of 256 or more follows the new
            // entries.
            if(tradeLogScroll.y>=Math.Max(0,tradeLogCount*rowHeight-rect.height-rowHeight))tradeLogScroll.y=Math.Max(0,log.Length*rowHeight-rect.height);
            tradeLogCount=log.Length;
        }
        tradeLogScroll=UiScroll(rect,tradeLogScroll,
            new(0,0,contentWidth,Math.Max(rect.height,log.Length*rowHeight)),false,true,
            GUI.skin.horizontalScrollbar,scrollbar,GUI.skin.scrollView);
        if(FantasyWorkspace&&log.Length==0)
            DrawSingleLine(new(12*d,8*d,contentWidth-24*d,24*d),T("fantasy_log_empty"),tradeSmallStyle);
        // Drawing starts at the first row under the scroll offset and covers one screenful plus
        // two rows, capped at the log length.
        var start=Math.Max(0,(int)(tradeLogScroll.y/rowHeight));
        var visible=Math.Min(log.Length,start+(int)(rect.height/rowHeight)+2);
        for(var index=start;index<visible;index++){
            if(FantasyWorkspace)fantasyTheme.Rule(new(10*d,index*rowHeight+rowHeight-1,contentWidth-20*d,1));
            var entry=log[index];var player=TradeJson.Str(entry,"player");var action=TradeJson.Str(entry,"action");
            // Skipped slots carry no player name. Every other entry is attributed to player1 when
            // it says "player1", and to player2 otherwise.
            var text=action=="skip_slot"?T("trade_log_skip_slot"):
                (player=="player1"?TradeJson.Str(room,"player1_name"):TradeJson.Str(room,"player2_name"))+": "+T("trade_log_"+action);
            // The value's kind is taken from its shape: red or blue is a colour, a single
            // character is a faction, and anything else is a hero.
            if(TradeJson.Str(entry,"value").Length>0)text+=" · "+TradeAssetName(TradeJson.Str(entry,"value"),TradeJson.Str(entry,"value") is "red" or "blue"?"color":TradeJson.Str(entry,"value").Length==1?"faction":"hero");
            if(TradeJson.Str(entry,"heroId").Length>0)text+=" · "+TradeAssetName(TradeJson.Str(entry,"heroId"),"hero");
            var hasEntryAmount=TradeJson.Get(entry,"amount").ValueKind == JsonValueKind.Number;
            // An amount column takes up to 30% of the width, but only when the entry's amount is a
            // JSON number.
            var amountWidth=hasEntryAmount?Math.Min(75*d,contentWidth*.3f):0;
            DrawSingleLine(new(4,index*rowHeight,contentWidth-amountWidth-6,rowHeight),text,tradeSmallStyle);
            if(hasEntryAmount)TradeMoney(new(contentWidth-amountWidth,index*rowHeight,amountWidth,rowHeight),TradeJson.Num(entry,"amount"),"",false,false);
            if(FantasyWorkspace&&new Rect(0,index*rowHeight,contentWidth,rowHeight).Contains(UiPointer))
                tradeHover=text+(hasEntryAmount?" · "+TradeJson.Num(entry,"amount"):"");
        }
        UiEndScroll(GUI.enabled);
    }

    /// <summary>
    /// Loaded once during type initialisation and shared by every window instance.
    /// </summary>
    static readonly Dictionary<string,Dictionary<string,string>> Text=LoadText();
    static readonly ContactLink[] Contacts=LoadContacts();
    static readonly string[] FantasyErrorKeys={"network","disabled","bad_search","bad_code","unsupported","account_failed","account_logout_failed","catalog_error","settings_catalog_error"};
    static readonly string[] ArtifactDisplayOrder={"excalibur_artifact","fallen_angel_wings_artifact","flag_of_truce_artifact",
        "swamp_boots_artifact","pole_star_artifact","holy_sigil_of_the_second_man_artifact"};
    static readonly string[] RuleSlideKeys={"fantasy_rules_prepare","fantasy_rules_choose","fantasy_rules_confirm","fantasy_rules_pass","fantasy_rules_exit","fantasy_rules_results"};
    /// <summary>
    /// Only the X coordinate is shifted by a.x; Y and the size are copied unchanged.
    /// </summary>
    private static Rect OffsetRect(PanelRect r, ref Rect a) => new(a.x + (float)r.X, (float)r.Y, (float)r.Width, (float)r.Height);
    internal static Rect ToRect(PanelRect r) => new((float)r.X, (float)r.Y, (float)r.Width, (float)r.Height);
    /// <summary>
    /// Measures pixel width with the card title style, for text-fitting helpers that take a width
    /// function.
    /// </summary>
    double CardTitleWidth(string t) => mapDraftCardTitle.CalcSize(new(t)).x;
    double CardCaptionWidth(string t) => mapDraftCardTitle.CalcSize(new(t)).x;
    double CardLabelWidth(string t) => mapDraftCardTitle.CalcSize(new(t)).x;
    double MeasureButtonText(string s) => button.CalcSize(new(s)).x;
    /// <summary>
    /// Selects a search result as a click on its row does; keepScroll leaves the description where it was.
    /// </summary>
    void Select(int index, bool keepScroll) { selected = index; if (!keepScroll) descriptionScroll = default; status = T("selected_room", results[index].RoomCode); }
    /// <summary>
    /// These measure with tradeStatusStyle, which DrawTradeStatus creates before handing them to
    /// TextFit.
    /// </summary>
    double StatusLineWidth(string s)=>tradeStatusStyle.CalcSize(new(s)).x;double StatusWrapWidth(string s)=>tradeStatusStyle.CalcSize(new(s)).x;
    sealed record ContactLink(string Id, string Subtitle, string Url);
}

internal static class PanelRectProjection
{
    /// <summary>Places a layout rect given relative to area into area's coordinates.</summary>
    internal static Rect Project(this Rect area, PanelRect r) => new(area.x + (float)r.X, area.y + (float)r.Y, (float)r.Width, (float)r.Height);
}
