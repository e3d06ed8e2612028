/*
 * Keeps the sidebar's state and the parts that stop it from clashing with the game. A cache is
 * built on first use; it loads faction, hero and bid images from the trading service and turns
 * them into Unity textures. UpdateSharedAssets fetches the asset list, waits 30 seconds after a
 * failed or empty reply before trying again, and pumps that cache. Two static checks read the
 * single current instance to decide whether keyboard and pointer input are kept from the game,
 * covering open dialogs, typing and closing animations. ClosePanel hides the panel, starts its
 * closing motion, clears dialog and feedback state, cancels sign-in and saves preferences.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuavoNor.Core;
using QuavoNor.DraftBridge.Updates;
using UnityEngine;

namespace QuavoNor.DraftBridge;
internal sealed partial class ImportWindowState {
  readonly HttpClient http; PluginAccount account; AccountProfile profile; Task<AccountProfile> accountTask; Task logoutTask;
  Task<byte[]> avatarTask; Texture2D avatar; bool logoAttempted; CancellationTokenSource loginCancellation; string browserUrl;
  /// <summary>
  /// current is static so the static input checks below can reach the live instance; each check
  /// also tests disposed before using it.
  /// </summary>
  bool signingIn; DateTime lastAccountRefresh; bool visible; static ImportWindowState current; readonly SidebarMotion motion=new();
  readonly SidebarPointerCapture pointerCapture=new();
  Vector2 descriptionScroll; GUIStyle scrollbar; GUIStyle searchHeading,updateLabel,contactHeading,linkHit,accountHeading;
  readonly Dictionary<string,Texture2D> contactIcons=new(StringComparer.Ordinal);
  GUIStyle tabHeading; bool startupHandled; DateTime nextMenuProbe; string baseId;
  BaseTemplate[] bases=[]; Task<BaseTemplate[]> catalogRequest; bool baseListOpen; Vector2 baseScroll;
  int settingsId; SettingsChoice[] settingsChoices=[]; Task<SettingsChoice[]> settingsRequest; bool settingsLoaded,settingsListOpen;
  GameDisplayNames names=GameDisplayNames.Empty; Task<GameDisplayNames> namesRequest;
  bool restoredPreferences,preferencesDirty; DateTime savePreferencesAfter; readonly ReplacementInput query=new();
  string status; SearchItem[] results=[]; int selected; Vector2 scroll;
  Task<SearchItem[]> request; CancellationTokenSource cancellation; Task<DownloadedTemplate> importing;
  GUIStyle label,button,field,heading; Texture2D logo;
  bool disposed,typing;
  /// <summary>
  /// The shared image cache and every shared-asset request take this token, so cancelling it stops
  /// both.
  /// </summary>
  readonly CancellationTokenSource lifetime=new();
  Task<UpdateOffer> updateCheck; Task updateDownload; UpdateOffer updateOffer;
  string updateStatus; bool restartRequired; DateTime lastUpdateCheck;
  Task diagnosticsTask; DateTime nextDiagnostics; bool diagnosticsWarning;
  string sliderDragId;
  readonly FantasyTheme fantasyTheme=new();
  GUIStyle fantasyText,fantasySmall,fantasyTitle,fantasyButton,fantasyHeading,fantasyBrand,
    fantasyNumber,fantasyMetadata,fantasyNick,fantasyPlayerCaption,fantasyDelta,fantasyPrimary,fantasyCount;
  string fantasyHint;
  bool fantasyDetailsOpen; Vector2 fantasyDetailsScroll;
  bool fantasyDraftWithoutAuctions;
  FantasyRoomFilter fantasyTradeFilter;
  readonly FantasyTooltipDelay workspaceTooltip=new();
  readonly FantasyStaticControlIds workspaceControlIds=new();
  float workspaceDensity=-1f,workspaceTextScale=-1f;
  /// <summary>
  /// These layout caches use tuple keys, so an entry is reused only when every part matches: text,
  /// width, height, font size, style and the rest.
  /// </summary>
  readonly Dictionary<(string Text,float Width,float Height,int Size,FontStyle Style),string> workspaceCaptions=new();
  readonly Dictionary<(string Text,float Width,int Size,FontStyle Style),(string Text,float Height)> workspaceParagraphs=new();
  MapDraftPlayLayout workspacePlayLayout;
  (float Width,float Height,bool Fantasy) workspacePlaySize=(-1f,-1f,false);
  TradingRoomLayout workspaceTradeLayout;
  (float Width,float Height,bool Fantasy,bool Preparing) workspaceTradeSize=(-1f,-1f,false,false);
  FantasyDraftSections workspaceDraftSections;
  (float Width,float Height,bool Setup) workspaceDraftSize=(-1f,-1f,false);
  readonly Dictionary<(float Width,float Height,float PriceWidth),FantasyCardContentLayout> workspaceCardContent=new();
  readonly Dictionary<(float Width,float Height,int Role,float Density),FantasyTradingPlayerLayout> workspacePlayers=new();
  readonly Dictionary<(float Width,int Count,int Index,float Height,bool Hand,bool Sale,int Columns,bool Fantasy,bool Browse),
    MapDraftCardLayout> workspaceCards=new();

  readonly FantasyTooltipAnchor tooltipAnchor=new();
  bool feedbackSettingsOpen;
  string feedbackTradeSignature="";
  string feedbackDraftRevision="";
  double feedbackTradeReceived,feedbackDraftReceived;
  double feedbackCopyUntil;
  string feedbackCopyKey="";
  double feedbackNumericDelta;


  GeneratorArtifact[] artifactDisplaySource=[];
  GeneratorArtifact[] artifactDisplay=[];


  GUIStyle generationTitleStyle,generationTextStyle,generationActionStyle;
  string generationCode,generationBase;
  int generationSettings;
  bool generationFromTrading;
  readonly HashSet<string> generationBans=[];
  GeneratorArtifact[] generationArtifacts=[];
  JsonElement generationRoom;
  string generationError;
  Task<(JsonElement,JsonElement,GeneratorArtifact[])> generationLoad;
  CancellationTokenSource generationCancellation;
  readonly Dictionary<string,JsonElement> importSummaries=new();
  readonly Dictionary<string,DateTime> importSummaryErrors=new();
  Task<(string Key,string Code,JsonElement Room,JsonElement Assets)> importSummaryTask;
  string importSummaryCode,importSummaryKey;
  JsonElement importSummaryData;
  string inputCaretId,inputDragId; double inputCaretAt;
  readonly Dictionary<string,float> inputOffsets=new();

  readonly Dictionary<string,MapDraftCardFlip> mapDraftFlips=new();
  readonly Dictionary<string,MapDraftCardFlip> mapDraftVisualFlips=new();
  int mapDraftBuilderSlot;
  readonly Dictionary<int,int> mapDraftBuilderSelected=[];
  bool mapDraftBrowseOpen,mapDraftBrowseDirty;
  string mapDraftBrowseDeck;
  Vector2 mapDraftBrowseScroll;
  readonly Dictionary<int,int> mapDraftBrowseFaces=[];
  JsonElement[] mapDraftBrowseEntries=[];
  GUIStyle mapDraftHelp,mapDraftModalButton,mapDraftModalHeading,mapDraftModalLabel,mapDraftModalSearchHeading;
  bool mapDraftTab,mapDraftModalOpen;
  string mapDraftSourceCode,mapDraftContextCode;
  JsonElement mapDraftCloneRoom;
  Vector2 mapDraftContextPoint,mapDraftRoomsScroll,mapDraftAllScroll,mapDraftHandScroll,mapDraftPicksScroll,mapDraftOpponentScroll,mapDraftPopupScroll;
  string mapDraftSelectedHistory;
  Texture2D mapDraftDust;
  bool mapDraftDustAttempted;
  string mapDraftHeaderHint;
  GUIStyle mapDraftIconCaption,mapDraftSmall,mapDraftCardTitle,mapDraftTooltip,mapDraftPrice,mapDraftSelection,mapDraftRoundHelp,mapDraftClock;
  string mapDraftPopup,mapDraftHover,mapDraftPopupHint;
  JsonElement mapDraftHoverCard;
  Rect mapDraftPopupAnchor;
  int mapDraftPopupSlot;
  int mapDraftSellOrder;
  bool mapDraftPicksCollapsed;
  readonly FantasyScalar mapDraftPicksExpansion=new(0f);
  /// <summary>
  /// Starting from a parsed empty object gives a real JSON object instead of a default JsonElement,
  /// whose Undefined kind makes many JsonElement members throw.
  /// </summary>
  JsonElement mapDraftData=FantasyJson.Parse("{}");
  JsonElement mapDraftCatalog=FantasyJson.Parse("{}");
  bool mapDraftHideResult;
  readonly Dictionary<int,JsonElement> mapDraftDefinitions=[];
  Task<Action> mapDraftWork;
  Task<(string Status,JsonElement Data)> mapDraftPoll;
  Task<(int Owner,JsonElement Data)> mapDraftHistoryWork;
  JsonElement mapDraftHistory,mapDraftLobby;
  Task<JsonElement> mapDraftLobbyWork;
  Task<(string Query,SearchItem[] Results)> mapDraftBidSearch;
  DateTime mapDraftNextLobby;
  bool mapDraftSearchInitialized;
  string mapDraftBidQuery,mapDraftSelectedBid,mapDraftRoomQuery;
  SearchItem[] mapDraftBidResults=[];
  int mapDraftHistoryOwner;
  DateTime mapDraftNextHistory;
  int mapDraftGenerationPreset;
  bool mapDraftDefaultPresetPending;
  readonly MapDraftSnapshotGate mapDraftSnapshots=new();
  bool mapDraftCreateQueued;
  string mapDraftQueuedSource="";
  DateTime mapDraftNextPoll;
  bool mapDraftTempoCompensation;
  string mapDraftRoomCode,mapDraftNotice;
  string mapDraftInvitation;
  readonly Dictionary<string,string> mapDraftTokens=new(StringComparer.Ordinal);
  bool mapDraftTokensLoaded;
  string mapDraftBase;
  double mapDraftClockAt; long mapDraftServerAt;bool mapDraftSettingsDirty,mapDraftSavingSettings,mapDraftSettingsRequest;
  double mapDraftPollStarted;
  readonly MapDraftSettingsAutosave mapDraftAutosave=new();
  string mapDraftDustText;
  string mapDraftChoicesText;
  string mapDraftTimerText;bool mapDraftTimerEnabled;string mapDraftDeck;
  GUIStyle mapDraftRuleBody,mapDraftRuleHeading;
  bool fantasyRulesExpanded;int fantasyRulesFocus;Vector2 fantasyRulesScroll;
  string[] fantasyRuleParagraphs=[];
  string fantasyRulesLanguage="";float fantasyRuleWidth=-1,fantasyRuleHeight=-1f;int fantasyRuleFont=-1;
  bool logoutConfirmOpen,panelClosing,fantasyPainted,mapDraftModalClosing,draftVisualOpen;
  readonly SidebarMotion draftVisualMotion=new();
  double tradeInviteCopiedUntil;
  GUIStyle questionStyle;

  bool tradingTab,tradeOpened,tradePresetsOpen;
  string tradeCode,tradeNick,tradeKey,tradeNotice,tradePassword;
  JsonElement tradeData=FantasyJson.Parse("{}"),tradeAssets=FantasyJson.Parse("{}"),
    tradePresets=FantasyJson.Parse("{}"),tradeRooms=FantasyJson.Parse("{}");
  Task<Action> tradeWork;
  bool tradeWorkCommand,tradeNeedsResync;
  Func<Task<Action>> tradeQueued;
  string tradeStateSignature;
  DateTime tradeNextPoll;
  readonly HashSet<string> tradeSelected=[];
  string tradeSelectionScope;
  string tradeTyping;
  readonly Dictionary<string,ReplacementInput> tradeInputs=[];
  int tradePreset;
  readonly Dictionary<string,string> tradeSeats=[];
  JsonElement tradeMine=FantasyJson.Parse("{}");
  DateTime tradeNextList;
  int tradeOwnerId;
  bool tradeNeedsConsent;
  Vector2 tradeMineScroll,tradeRecentScroll,tradePresetScroll;
  JsonElement tradeContextRoom;
  Vector2 tradeContextPoint;
  GUIStyle tradeLinkStyle,tradeCaptionStyle,tradeRoomStatusStyle;
  readonly Dictionary<string,double> tradeImageAppeared=[];
  readonly Dictionary<string,(double From,double Target,double StartedAt)> tradeMoney=[];
  Vector2 tradePoolScroll,tradeLogScroll;
  string tradePoolSignature,tradeBidScope,tradeHover,tradeRenderedCode;
  double tradePoolChanged;
  int tradeIncrement,tradeLogCount;
  GUIStyle tradeSmallStyle,tradeStatusStyle;
  SessionImageCache<Texture2D> sharedImages;
  Task<JsonElement> sharedAssetsTask;
  DateTime sharedAssetsRetry;
  /// <summary>
  /// Built on first use. Images come from Trader.Image, are decoded by DecodeSharedImage and are
  /// destroyed when evicted, all tied to the lifetime token. At most four fetches run at once and
  /// 1024 images are kept. isAlive uses Unity's object-to-bool conversion, which is false for a
  /// destroyed texture.
  /// </summary>
  SessionImageCache<Texture2D> SharedImages {
    get=>sharedImages
      ??=new(
        (path,ct)=>Trader.Image(path,ct),
        DecodeSharedImage,
        texture=>UnityEngine.Object.Destroy(texture),
        lifetime.Token,
        concurrency:4,
        capacity:1024,
        isAlive:texture=>texture);
  }
  /// <summary>
  /// Turns downloaded bytes into a texture and records in tradeImageAppeared when this path was
  /// decoded. Any failure destroys the texture and rethrows, because a HideAndDontSave texture is
  /// not freed by unloading unused assets.
  /// </summary>
  Texture2D DecodeSharedImage(string path,byte[] bytes){
    // The 2x2 size is only a placeholder; LoadImage resizes the texture to the decoded image.
    var texture=new Texture2D(2,2,TextureFormat.RGBA32,false){hideFlags=HideFlags.HideAndDontSave};
    try{
      // The final true marks the texture non-readable, so its CPU-side pixel copy is dropped after
      // upload.
      if(!ImageConversion.LoadImage(texture,
        new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>(bytes),true))throw new InvalidDataException("image_invalid");
      texture.filterMode=FilterMode.Bilinear;
      tradeImageAppeared[path]=Now;
      return texture;
    } catch{UnityEngine.Object.Destroy(texture);throw;}
  }
  void PrepareSharedImages(JsonElement assets){
    // Joins the imageUrl of every faction and hero with three fixed bid images. Empty paths and
    // duplicates are dropped, so each image is requested once into the shared, non-private cache.
    foreach(var path in assets.Get("factions").Items().Concat(assets.Get("heroes").Items()).Select(v=>v.Str("imageUrl")).Concat(
      ["/system/bid/color/1red.png","/system/bid/color/2blue.png","/system/bid/gold.png"]).Where(p=>p.Length>0).Distinct())
      SharedImages.Request(path);
  }

  /// <summary>
  /// The asset list counts as loaded only when both factions and heroes are non-empty arrays; a
  /// missing key or an empty array means it must be fetched again.
  /// </summary>
  static bool HasSharedAssets(JsonElement assets){
    var factions=assets.Get("factions");var heroes=assets.Get("heroes");
    return factions.ValueKind==JsonValueKind.Array && factions.GetArrayLength()>0 &&
           heroes.ValueKind==JsonValueKind.Array && heroes.GetArrayLength()>0;
  }
  /// <summary>
  /// Moves the shared-asset fetch forward one step and then pumps the image cache.
  /// </summary>
  void UpdateSharedAssets() {
    // The finished task is cleared first, so a failed reply can never be read twice.
    if(sharedAssetsTask is {IsCompleted:true} loaded) {
      sharedAssetsTask=null;
      try{
        // GetResult rethrows the task's own exception, cancellation included. That lands in the
        // catch below, which sets the retry time. For example, a failure at 12:00:00 allows the
        // next request at 12:00:30.
        var assets=loaded.GetAwaiter().GetResult();
        if(!HasSharedAssets(assets))throw new InvalidDataException("assets_empty");
        tradeAssets=assets;
        PrepareSharedImages(tradeAssets);
      }catch{sharedAssetsRetry=DateTime.UtcNow.AddSeconds(30);}
    }
    // A new request starts only when no usable assets are held, none is in flight and the retry
    // time has passed. sharedAssetsRetry starts at DateTime.MinValue, so the first call requests
    // at once.
    if(!HasSharedAssets(tradeAssets)&&sharedAssetsTask==null&&DateTime.UtcNow>=sharedAssetsRetry) {
      var ct=lifetime.Token;
      sharedAssetsTask=Task.Run(
        ()=>Trader.Call("/api/bid/assets",null,ct:ct),
        ct);
    }
    // The cache is pumped even while the asset list is still missing, so earlier image requests
    // keep moving.
    SharedImages.Pump(DateTimeOffset.UtcNow);
  }
  /// <summary>
  /// Seconds from the monotonic Stopwatch clock, so animation timing does not follow wall-clock
  /// changes.
  /// </summary>
  static double Now=>(double)Stopwatch.GetTimestamp()/Stopwatch.Frequency;
  /// <summary>
  /// Reading this property has a side effect. A click outside the sidebar ends typing and clears
  /// tradeTyping.
  /// </summary>
  internal static bool KeyboardCaptured {
    get {
      var ui=current;
      // During the panel's or the draft modal's closing animation the keyboard stays captured even
      // though visible may already be false.
      if(ui is {disposed:false} && (ui.panelClosing || ui.mapDraftModalClosing))return true;
      // generationCode being set means the generation dialog is showing. The feedback settings and
      // logout confirmation count only in the fantasy UI.
      if(ui is {disposed:false,visible:true} && (ui.generationCode!=null
          || ui.mapDraftModalOpen || ui.mapDraftContextCode!=null
          || (ui.feedbackSettingsOpen || ui.logoutConfirmOpen) && Plugin.FantasyUI))return true;
      // Without a dialog, the keyboard is held only while a text field is being typed in.
      if(ui is not {disposed:false,visible:true,typing:true})return false;
      var mouse=Input.mousePosition;
      // Input.mousePosition measures y from the bottom, while the sidebar rectangle uses top-left
      // GUI coordinates; on a 1080-pixel screen, a mouse y of 100 becomes 980.
      if(Input.GetMouseButtonDown(0)||Input.GetMouseButtonDown(1))
        if(!SidebarBounds.At(Screen.width,Screen.height,ui.motion.Value(Now),Plugin.FantasyUI)
          .Contains(mouse.x,Screen.height-mouse.y)){ui.typing=false;ui.tradeTyping="";}
      return ui.typing;
    }
  }
  /// <summary>
  /// Decides whether the game should ignore input this frame. The pointer-capture result is
  /// combined with the keyboard check.
  /// </summary>
  internal static bool BlocksGameInput() {
    var ui=current;
    // With no live instance, or with the panel hidden and nothing closing, nothing is blocked.
    if(ui is not {disposed:false} ||
       !ui.visible && !ui.panelClosing && !ui.mapDraftModalClosing)return false;
    var mouse=Input.mousePosition;
    // && binds tighter than ||, so an open modal counts during the panel's closing animation even
    // though visible is false. The bounds test is skipped once the slide value is at or below
    // 0.001, which leaves a fully closed panel's area to the game.
    var inside=ui.mapDraftModalClosing||ui.panelClosing&&ui.mapDraftModalOpen||ui.visible&&(ui.generationCode!=null ||
      ui.mapDraftModalOpen || ui.mapDraftContextCode!=null ||
      (ui.feedbackSettingsOpen || ui.logoutConfirmOpen)&&Plugin.FantasyUI) ||
      ui.motion.Value(Now)>.001 &&
        SidebarBounds.At(Screen.width,Screen.height,ui.motion.Value(Now),Plugin.FantasyUI)
          .Contains(mouse.x,Screen.height-mouse.y);
    // KeyboardCaptured is read only when pointer capture does not already block, so its
    // click-outside reset of typing happens only in that case.
    return ui.pointerCapture.Blocks(inside, Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButton(2),
      Time.frameCount) || KeyboardCaptured;
  }

  /// <summary>
  /// Hides the panel and drops its transient state; in standard motion it lets the slide-out finish
  /// first.
  /// </summary>
  void ClosePanel() {
    // A closing animation is kept only in the fantasy workspace with standard feedback motion.
    var retainFeedback=FantasyWorkspace && fantasyTheme.Feedback?.Options.Motion==QuavoNor.Core.FantasyMotionLevel.Standard;
    // panelClosing is worked out before motion.SetOpen below, so it reads how far open the panel
    // is at this moment.
    panelClosing=retainFeedback && motion.Value(Now)>.001;
    if(panelClosing) {
      // The shorter duration is set before SetOpen(false) so the closing slide uses it.
      motion.Duration=.18;
      if(draftVisualOpen)draftVisualMotion.SetOpen(false,Now);
    } else {
      // With no closing animation, the workspace and draft visual are reset at once instead of
      // fading.
      fantasyPainted=draftVisualOpen=false;
    }
    fantasyTheme.SuspendFeedback();
    feedbackSettingsOpen=logoutConfirmOpen=false;feedbackTradeSignature=feedbackDraftRevision="";
    workspaceTooltip.Reset();tooltipAnchor.Reset();
    // motion.SetOpen(false) starts the slide that BlocksGameInput keeps reading. Resetting pointer
    // capture stops a held click from blocking game input after the close.
    CloseGenerationModal();baseListOpen=settingsListOpen=false;
    tradeTyping="";visible=false;typing=false;motion.SetOpen(false,Now);pointerCapture.Reset();PluginEndpoint.Pause();
    // Any pending sign-in is cancelled, and browserUrl is cleared with an atomic exchange before
    // preferences are saved.
    loginCancellation?.Cancel();Interlocked.Exchange(ref browserUrl,null);SavePreferences();
  }
}
