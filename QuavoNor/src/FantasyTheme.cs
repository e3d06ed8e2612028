/*
 * Draws the map-draft screen's themed IMGUI controls by nine-slicing textures decoded from
 * embedded PNGs, and tracks pointer, clip and feedback state across nested groups. Update must run
 * each frame before drawing: it ticks Feedback and, at most once per second, loads the base
 * manifest plus three optional manifests into sprites and encoded, then decodes any missing
 * textures with their hover and selection overlays. Every drawing method goes through Surface,
 * which aspect-fits, pixel-snaps, slices and caches sprite pieces, or falls back to flat
 * PanelTheme fills when Fits rejects an asset. BeginScroll and BeginGroupClip push clip rectangles
 * and origins that LocalPointer and PointerVisible read, so each must be matched by EndScroll or
 * EndGroupClip. Any failure on the required loading path disposes everything and leaves Ready
 * false for good.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using Object = UnityEngine.Object;
namespace QuavoNor.DraftBridge;

internal sealed class FantasyTheme : System.IDisposable
{
    /// <summary>
    /// Alpha multiplier for the selection-mask overlay in Surface, applied on top of the current
    /// GUI alpha.
    /// </summary>
    internal const float SelectionOpacity = 0.42f;
    /// <summary>
    /// Palette shared by the drawing methods; FantasyCard also maps a Success accent to PickSurface
    /// and any other accent to DiscardSurface.
    /// </summary>
    internal static readonly Color Text=PanelTheme.Rgb(0xF0E6D4),Heading=PanelTheme.Rgb(0xD9B16A),
        Gold=PanelTheme.Rgb(0xF1D18A),Muted=PanelTheme.Rgb(0xB8B4AA),Success=PanelTheme.Rgb(0xA0D1A5),
        Error=PanelTheme.Rgb(0xEF9990),PickSurface=PanelTheme.Rgb(0x28824A),
        DiscardSurface=PanelTheme.Rgb(0xB53F3F),Active=PanelTheme.Rgb(0x8CBCE8),
        Metadata=PanelTheme.Rgb(0xBDB6A9),Inactive=PanelTheme.Rgb(0x85858A);
    /// <summary>
    /// One manifest entry, deserialized case-insensitively. X and Y are cut positions in source
    /// pixels whose last value must equal Width or Height; FixedX and FixedY go to
    /// FantasySliceAxis.Build with them. A negative Scale makes Surface size fixed spans by rect
    /// height over Height; otherwise Scale times density is used. Minimum, when it has exactly two
    /// values, is the smallest width and height (times Density) that Fits accepts.
    /// </summary>
    internal sealed class Sprite
    {
        public string Name{get;set;}="";
        public int Width{get;set;}
        public int Height{get;set;}
        public double[] X{get;set;}=System.Array.Empty<double>();
        public double[] Y{get;set;}=System.Array.Empty<double>();
        public double Scale{get;set;}
        public bool[] FixedX{get;set;}=System.Array.Empty<bool>();
        public bool[] FixedY{get;set;}=System.Array.Empty<bool>();
        public double[] Minimum{get;set;}=System.Array.Empty<double>();
        public double[] SafeInsets{get;set;}=System.Array.Empty<double>();
        /// <summary>
        /// A non-empty Fallback makes a texture decode failure tolerated; an empty one makes it
        /// fatal for the whole theme. The optional manifests require specific values here.
        /// </summary>
        public string Fallback{get;set;}="";
        /// <summary>
        /// When set, Surface shrinks the target rect to the sprite's aspect ratio and centers it;
        /// Atlas6 entries must set it.
        /// </summary>
        public bool PreserveAspect{get;set;}
        public bool CenterOrnament{get;set;}
    }
    private sealed class Manifest{public Sprite[] Sprites{get;set;}=System.Array.Empty<Sprite>();}
    /// <summary>
    /// Manifest entries by name from all four manifests; Dictionary.Add throws on a repeated name,
    /// which the optional loaders pre-check or catch per entry.
    /// </summary>
    private readonly Dictionary<string,Sprite> sprites=new();
    /// <summary>
    /// Decoded textures, rebuilt by Update when absent or destroyed; a destroyed Unity object tests
    /// false, so lookups check the value as well as the key.
    /// </summary>
    private readonly Dictionary<string,Texture2D> textures=new();
    private readonly Dictionary<string,Texture2D> hoverTextures=new();
    private readonly Dictionary<string,Texture2D> selectionMasks=new();
    /// <summary>
    /// PNG bytes kept after loading so Update can decode a texture again without reopening its
    /// resource stream.
    /// </summary>
    private readonly Dictionary<string,byte[]> encoded=new();
    /// <summary>
    /// Slice layouts: each entry pairs a destination rect relative to the drawn rect with a UV
    /// rect. Keyed by name, snapped size, effective scale and PixelScale, so any change there
    /// computes a new layout; the whole cache is cleared past 256 entries.
    /// </summary>
    private readonly Dictionary<(string Name,float Width,float Height,double Scale,float Pixel),(Rect,Rect)[]> slices=new();
    /// <summary>
    /// When false, PointerVisible reports no hover and buttons stop accepting clicks, while
    /// everything still renders.
    /// </summary>
    internal bool InputAllowed{get;set;}=true;
    /// <summary>
    /// Screen-space clip rectangles, one per open scroll view or group, each already intersected
    /// with its parent; the top one bounds where the pointer counts as visible.
    /// </summary>
    private readonly Stack<Rect> clipBounds=new();
    internal FantasyTypography Typography{get;}=new();
    /// <summary>
    /// Names whose decode failed but have a Fallback; Update skips them so the failure is not
    /// retried every second.
    /// </summary>
    private readonly HashSet<string> optionalFailures=new();
    /// <summary>
    /// Fitted caption text keyed by text, box size and font settings, so TextFit.Words runs once
    /// per distinct layout; cleared wholesale past 512 entries.
    /// </summary>
    private readonly Dictionary<(string Text,float Width,float Height,int Size,FontStyle Style),string> captionCache=new();
    /// <summary>
    /// Screen pixels per GUI unit, used by PixelRect and the slice cuts to put edges on whole
    /// physical pixels; 1 until set.
    /// </summary>
    internal float PixelScale{get;set;}=1f;
    /// <summary>
    /// Per-slider animation state keyed by Feedback context plus id; emptied entirely once 32
    /// entries exist.
    /// </summary>
    private readonly Dictionary<string,FantasySlidingSelection> sliderMotion=new();
    /// <summary>
    /// clipOrigin is the offset of the innermost group's coordinates from the outer GUI space; each
    /// Begin call pushes the old value and adds its own offset, so LocalPointer, ToScreen and
    /// PixelRect work in the innermost group's coordinates.
    /// </summary>
    private readonly Stack<Vector2> clipOrigins=new();
    private Vector2 clipOrigin;
    /// <summary>
    /// UI scale factor multiplied into margins, line widths, slice scale and minimum sizes.
    /// </summary>
    internal float Density{get;set;}=1;
    /// <summary>
    /// Created lazily by Update and nulled by Dispose, so every use goes through ?. and falls back
    /// to a default interaction when absent.
    /// </summary>
    internal FantasyFeedback Feedback{get;private set;}
    internal void SuspendFeedback()=>Feedback?.Suspend();
    /// <summary>
    /// Write-only; dropped when Feedback is absent. The context prefixes scroll and slider keys so
    /// equal ids on different screens stay separate.
    /// </summary>
    internal string Context{set{if(Feedback!=null)Feedback.Context=value;}}
    private Texture2D guidanceGlow;
    private Vector2 pointerScreen;
    /// <summary>
    /// Screen-space pointer, mirrored to Feedback on every set.
    /// </summary>
    internal Vector2 PointerScreen
    {
        get=>pointerScreen;
        set{pointerScreen=value;if(Feedback!=null)Feedback.PointerPosition=value;}
    }
    /// <summary>
    /// Undoes GUI.matrix, then subtracts clipOrigin, giving the pointer in the same coordinates as
    /// rects passed from inside the innermost group.
    /// </summary>
    internal Vector2 LocalPointer
    {
        get
        {
            var point=GUI.matrix.inverse.MultiplyPoint3x4(new Vector3(PointerScreen.x,PointerScreen.y,0));
            return new(point.x-clipOrigin.x,point.y-clipOrigin.y);
        }
    }
    /// <summary>
    /// Inverse of LocalPointer: adds clipOrigin and applies GUI.matrix, used to turn group and
    /// scroll areas into screen-space clip rects.
    /// </summary>
    private Vector2 ToScreen(Vector2 point)
    {
        var transformed=GUI.matrix.MultiplyPoint3x4(new Vector3(point.x+clipOrigin.x,point.y+clipOrigin.y,0));
        return new(transformed.x,transformed.y);
    }
    /// <summary>
    /// Hover test: input must be allowed, the pointer must lie inside the innermost clip (or none
    /// is open) and inside rect in local coordinates, so controls scrolled out of view do not light
    /// up.
    /// </summary>
    internal bool PointerVisible(Rect rect)=>InputAllowed&&(clipBounds.Count==0||
        ClipContains(clipBounds.Peek(),PointerScreen))&&
        rect.Contains(LocalPointer);
    private static bool ClipContains(Rect clip,Vector2 point)=>FantasyViewportClip.Contains(
        new PanelRect(clip.x,clip.y,clip.width,clip.height),point.x,point.y);
    /// <summary>
    /// Converts through PanelRect so FantasyViewportClip does the intersection, then back to a
    /// Unity Rect.
    /// </summary>
    private static Rect IntersectClip(Rect a,Rect b)
    {
        var clipped=FantasyViewportClip.Intersect(new PanelRect(a.x,a.y,a.width,a.height),
            new PanelRect(b.x,b.y,b.width,b.height));
        return new((float)clipped.X,(float)clipped.Y,(float)clipped.Width,(float)clipped.Height);
    }
    /// <summary>
    /// True only after a full successful load; failed is never reset, so one failure keeps the
    /// theme off.
    /// </summary>
    internal bool Ready=>loaded&&!failed;
    private bool loaded,failed;double nextCheck;
    /// <summary>
    /// Feedback ticks on every call, but the loading body runs at most once per second. The first
    /// pass reads the base manifest, which must list exactly 21 valid sprites with embedded PNGs,
    /// then the optional manifests; every pass decodes textures that are missing or destroyed. An
    /// exception escaping the body disposes all resources and marks the theme failed.
    /// </summary>
    internal void Update(double now)
    {
        Feedback??=new();
        Feedback.Tick(now);
        // A failed theme stays inert here, and nextCheck limits the texture check to one pass per
        // second of now.
        if(failed||now<nextCheck)return;
        nextCheck=now+1;try
        {
            if(!loaded)
            {
                using var stream=typeof(FantasyTheme).Assembly.GetManifestResourceStream("ui-manifest.json")??throw new System.IO.InvalidDataException
                    ("ui_manifest_missing");
                var manifest=JsonSerializer.Deserialize<Manifest>(stream,new
                    JsonSerializerOptions{PropertyNameCaseInsensitive=true})??throw new System.IO.InvalidDataException
                    ("ui_manifest_invalid");
                // A base manifest with any other count aborts the whole load.
                if(manifest.Sprites.Length!=21)throw new System.IO.InvalidDataException("ui_assets_incomplete");
                foreach(var s in manifest.Sprites)
                {
                    // The last cut on each axis must equal the image size; e.g. a 64-wide sprite
                    // needs X ending in 64. The Build results below are discarded, so the calls
                    // only matter through any exception they raise, which aborts the load.
                    if(s.Width<=0||s.Height<=0||s.X.Last()!=s.Width||s.Y.Last()!=s.Height)
                        throw new System.IO.InvalidDataException("ui_grid_invalid");
                    FantasySliceAxis.Build(s.Width,s.X,s.FixedX,1);
                    FantasySliceAxis.Build(s.Height,s.Y,s.FixedY,1);
                    sprites.Add(s.Name,s);
                    using var resource=typeof(FantasyTheme).Assembly.GetManifestResourceStream("ui-"+s.Name+".png")??
                        throw new System.IO.InvalidDataException("ui_texture_missing");
                    using var copy=new System.IO.MemoryStream();resource.CopyTo(copy);
                    encoded.Add(s.Name,copy.ToArray());
                }
            }
            // Optional manifests load after the base sprites so their name checks see every base
            // name; each catches its own failures and never aborts the load.
            if(!loaded)
            {
                LoadAtlas4();
                LoadCardRarities();
                LoadAtlas6();
            }
            // Runs on every pass, not only the first, so a texture Unity destroyed is decoded
            // again from encoded.
            foreach(var item in sprites)
                if(!textures.TryGetValue(item.Key,out var existing)||!existing)
                    if(!optionalFailures.Contains(item.Key))
                    {
                        Texture2D texture=null;
                        try
                        {
                            // A 2x2 placeholder that LoadImage resizes; HideAndDontSave keeps it
                            // out of scene saving and unloading, and Clamp stops bilinear sampling
                            // at the border from wrapping to the opposite edge.
                            texture=new(2,2,TextureFormat.RGBA32,false);texture.hideFlags
                                =HideFlags.HideAndDontSave;texture.filterMode=FilterMode.Bilinear;
                            texture.wrapMode=TextureWrapMode.Clamp;
                            // The true argument makes LoadImage mark the texture non-readable
                            // after upload.
                            if(!ImageConversion.LoadImage(texture,new(encoded[item.Key]),true))
                                throw new System.IO.InvalidDataException("ui_texture_invalid");
                            textures[item.Key]=texture;
                            // Hover and selection overlays are optional; a missing one only turns
                            // that effect off for this sprite in Surface.
                            var hover=LoadFeedbackTexture("ui-hover_"+item.Key+".png");
                            if(hover!=null)hoverTextures[item.Key]=hover;
                            var selection=LoadFeedbackTexture("ui-selection_mask_"+item.Key+".png");
                            if(selection!=null)selectionMasks[item.Key]=selection;
                        }
                        catch(System.Exception error)
                        {
                            // The half-built texture is destroyed; a sprite without Fallback
                            // rethrows into the outer handler and fails the theme, while one with
                            // Fallback is recorded in optionalFailures and skipped from then on.
                            if(texture!=null&&texture)Object.Destroy(texture);
                            if(item.Value.Fallback.Length==0)throw;
                            optionalFailures.Add(item.Key);
                            Plugin.Instance.Log.LogWarning("Atlas4 "+item.Key+" unavailable: "+error.GetType().Name+"; fallback="+item.Value.Fallback);
                        }
                    }
            // The glow texture and the info log happen only on the first successful pass.
            if(!loaded)guidanceGlow=LoadFeedbackTexture("ui-feedback_glow.png");
            if(!loaded)Plugin.Instance.Log.LogInfo("Fantasy UI: base21 + optional Atlas4 resources loaded; IMGUI workspace renderer, no additional IL2CPP injection.");
            loaded=true;
        }
        catch(System.Exception failure)
        {
            // Dispose releases what was loaded so far; failed is set after it, so Dispose
            // resetting loaded does not reopen loading.
            Dispose();failed=true;
            Plugin.Instance.Log.LogWarning("Fantasy UI unavailable, using legacy sidebar: "+failure.GetType().Name);
        }
    }
    /// <summary>
    /// Loads one optional feedback texture preserving original RGBA; used for glow, hover, and selection layers.
    /// </summary>
    private Texture2D LoadFeedbackTexture(string resource)
    {
        // Returns null for an absent resource, a decode LoadImage reports as failed, or any
        // exception; in the latter two cases the created texture is destroyed first.
        Texture2D texture=null;
        try
        {
            using var stream=typeof(FantasyTheme).Assembly.GetManifestResourceStream(resource);
            if(stream==null)return null;
            using var copy=new System.IO.MemoryStream();
            stream.CopyTo(copy);
            texture=new Texture2D(2,2,TextureFormat.RGBA32,false)
            {
                hideFlags=HideFlags.HideAndDontSave,filterMode=FilterMode.Bilinear,
                wrapMode=TextureWrapMode.Clamp
            };
            if(ImageConversion.LoadImage(texture,new(copy.ToArray()),true))return texture;
        }
        catch(System.Exception optional)
        {
            Plugin.Instance.Log.LogWarning("Optional feedback texture skipped: "+resource+": "+optional.GetType().Name);
        }
        if(texture!=null&&texture)Object.Destroy(texture);
        return null;
    }
    /// <summary>
    /// Unlike the base manifest, each entry is checked and loaded on its own: it needs a Fallback,
    /// a new name, a positive size, cuts ending at the size and only whole-number cuts. A bad entry
    /// is logged and skipped, and a missing or unreadable manifest leaves the base set unchanged.
    /// </summary>
    private void LoadAtlas4()
    {
        try
        {
            using var stream=typeof(FantasyTheme).Assembly.GetManifestResourceStream("ui-atlas4-manifest.json");
            if(stream==null)
            {
                Plugin.Instance.Log.LogInfo("Atlas4 manifest absent; existing UI resource fallbacks retained.");
                return;
            }
            var manifest=JsonSerializer.Deserialize<Manifest>(stream,new
                JsonSerializerOptions{PropertyNameCaseInsensitive=true})??throw new System.IO.InvalidDataException
                ("atlas4_manifest_invalid");
            foreach(var sprite in manifest.Sprites)
            {
                try
                {
                    if(sprite.Fallback.Length==0||sprites.ContainsKey(sprite.Name)||sprite.Width<=0||sprite.Height<=0||
                        sprite.X.Last()!=sprite.Width||sprite.Y.Last()!=sprite.Height||
                        sprite.X.Concat(sprite.Y).Any(v=>v!=System.Math.Truncate(v)))
                        throw new System.IO.InvalidDataException("atlas4_grid_invalid");
                    FantasySliceAxis.Build(sprite.Width,sprite.X,sprite.FixedX,1);
                    FantasySliceAxis.Build(sprite.Height,sprite.Y,sprite.FixedY,1);
                    using var resource=typeof(FantasyTheme).Assembly.GetManifestResourceStream
                        ("ui-"+sprite.Name+".png")??throw new System.IO.InvalidDataException("atlas4_texture_missing");
                    using var copy=new System.IO.MemoryStream();resource.CopyTo(copy);
                    // Bytes are stored before the sprite is registered, so a registered sprite
                    // always has bytes for Update to decode.
                    encoded.Add(sprite.Name,copy.ToArray());
                    sprites.Add(sprite.Name,sprite);
                }
                catch(System.Exception optional)
                {
                    Plugin.Instance.Log.LogWarning("Atlas4 resource fallback "+sprite.Name+": "+optional.GetType().Name);
                }
            }
        }
        catch(System.Exception failure)
        {
            Plugin.Instance.Log.LogWarning("Atlas4 manifest fallback: "+failure.GetType().Name);
        }
    }
    /// <summary>
    /// Same per-entry pattern for card backgrounds: only names starting card_rarity_ with Fallback
    /// exactly card_frame are kept, matching FantasyCard, which uses card_frame whenever a variant
    /// does not fit.
    /// </summary>
    private void LoadCardRarities()
    {
        try
        {
            using var stream=typeof(FantasyTheme).Assembly.GetManifestResourceStream("ui-map-draft-cards-manifest.json");
            if(stream==null)return;
            var manifest=JsonSerializer.Deserialize<Manifest>(stream,new
                JsonSerializerOptions{PropertyNameCaseInsensitive=true})??
                throw new System.IO.InvalidDataException("card_manifest_invalid");
            foreach(var sprite in manifest.Sprites)
            {
                try
                {
                    if(!sprite.Name.StartsWith("card_rarity_",System.StringComparison.Ordinal)||
                        sprite.Fallback!="card_frame"||sprite.Width<=0||sprite.Height<=0||
                        sprite.X.Last()!=sprite.Width||sprite.Y.Last()!=sprite.Height||
                        sprite.X.Concat(sprite.Y).Any(v=>v!=System.Math.Truncate(v)))
                        throw new System.IO.InvalidDataException("card_grid_invalid");
                    FantasySliceAxis.Build(sprite.Width,sprite.X,sprite.FixedX,1);
                    FantasySliceAxis.Build(sprite.Height,sprite.Y,sprite.FixedY,1);
                    using var resource=typeof(FantasyTheme).Assembly.GetManifestResourceStream
                        ("ui-"+sprite.Name+".png")??throw new System.IO.InvalidDataException("card_texture_missing");
                    using var copy=new System.IO.MemoryStream();resource.CopyTo(copy);
                    encoded.Add(sprite.Name,copy.ToArray());
                    sprites.Add(sprite.Name,sprite);
                }
                catch(System.Exception optional)
                {
                    Plugin.Instance.Log.LogWarning("Card rarity fallback "+sprite.Name+": "+optional.GetType().Name);
                }
            }
            // The count logged is the manifest's entry count, including entries rejected above.
            Plugin.Instance.Log.LogInfo("Fantasy UI card backgrounds: "+manifest.Sprites.Length+" manifest variants; cost palette; cached textures with card_frame fallback.");
        }
        catch(System.Exception failure)
        {
            Plugin.Instance.Log.LogWarning("Card rarity manifest fallback: "+failure.GetType().Name);
        }
    }
    /// <summary>
    /// Accepts only atlas6_ icons drawn whole: one unfixed span per axis with cuts exactly 0 and
    /// the size, PreserveAspect set and Fallback procedural. No slice check is needed since the
    /// grid is a single cell.
    /// </summary>
    private void LoadAtlas6()
    {
        try
        {
            using var stream=typeof(FantasyTheme).Assembly.GetManifestResourceStream("ui-atlas6-manifest.json");
            if(stream==null)return;
            var manifest=JsonSerializer.Deserialize<Manifest>(stream,new
                JsonSerializerOptions{PropertyNameCaseInsensitive=true})??
                throw new System.IO.InvalidDataException("atlas6_manifest_invalid");
            foreach(var sprite in manifest.Sprites)
            {
                try
                {
                    if(!sprite.Name.StartsWith("atlas6_",System.StringComparison.Ordinal)||
                        sprite.Fallback!="procedural"||!sprite.FixedX.SequenceEqual(new[]{false})||
                        !sprite.FixedY.SequenceEqual(new[]{false})||!sprite.PreserveAspect||sprite.Width<=0||
                        sprite.Height<=0||!sprite.X.SequenceEqual(new[]{0.0,sprite.Width})||
                        !sprite.Y.SequenceEqual(new[]{0.0,sprite.Height}))
                        throw new System.IO.InvalidDataException("atlas6_grid_invalid");
                    using var resource=typeof(FantasyTheme).Assembly.GetManifestResourceStream
                        ("ui-"+sprite.Name+".png")??throw new System.IO.InvalidDataException("atlas6_texture_missing");
                    using var copy=new System.IO.MemoryStream();resource.CopyTo(copy);
                    encoded.Add(sprite.Name,copy.ToArray());sprites.Add(sprite.Name,sprite);
                }
                catch(System.Exception optional)
                {
                    Plugin.Instance.Log.LogWarning("Atlas6 resource fallback "+sprite.Name+": "+optional.GetType().Name);
                }
            }
            Plugin.Instance.Log.LogInfo("Fantasy UI Atlas6: six optional icon/base resources prepared; aspect-fit, cached textures; procedural fallback retained.");
        }
        catch(System.Exception failure)
        {
            Plugin.Instance.Log.LogWarning("Atlas6 manifest fallback: "+failure.GetType().Name);
        }
    }
    /// <summary>
    /// An icon counts as available only when both its texture and the shared atlas6_square_base
    /// texture exist and are alive, since TryAtlasButton draws the glyph over that base.
    /// </summary>
    internal bool HasAtlas6(string icon)=>
        textures.TryGetValue(icon,out var glyph)&&glyph&&textures.TryGetValue("atlas6_square_base",out var baseTexture)&&baseTexture;
    /// <summary>
    /// Returns false without drawing when the texture is missing, so callers can draw a procedural
    /// substitute.
    /// </summary>
    internal bool AtlasGlyph(Rect rect,string icon,float brightness=1)
    {
        if(!textures.TryGetValue(icon,out var texture)||!texture)return false;
        Surface(icon,rect,Density,brightness);
        return true;
    }
    /// <summary>
    /// Draws a button on atlas6_square_base through FantasyButton, which handles click and
    /// feedback, then the glyph inset by 23% of the shorter side on each edge; e.g. a 40x40 rect
    /// gets a 21.6-wide glyph starting 9.2 in. Returns false, with clicked false, when the atlas
    /// textures are absent.
    /// </summary>
    internal bool TryAtlasButton(Rect rect,string icon,GUIStyle style,string id,out bool clicked)
    {
        clicked=false;
        if(!HasAtlas6(icon))return false;
        clicked=FantasyButton(rect,"",style,id,asset:"atlas6_square_base");
        // Feedback is queried again with the same id to read press and hover for placing and
        // dimming the glyph.
        var interaction=Feedback?.Control(id,rect,false,false,false,PointerVisible(rect))??default;
        var face=rect;
        // The glyph moves with press only when motion is Off, the same condition FantasyButton
        // uses for its face, so glyph and base move together.
        if(Feedback?.Options.Motion==FantasyMotionLevel.Off)face.y+=(float)interaction.Press*1.5f*Density;
        var inset=System.Math.Min(face.width,face.height)*.23f;
        AtlasGlyph(new(face.x+inset,face.y+inset,face.width-2*inset,face.height-2*inset),icon,
            GUI.enabled?1-(float)interaction.Hover*.12f:.48f);
        return true;
    }
    /// <summary>
    /// True when the texture is loaded and the sprite either lacks a two-value Minimum or the rect
    /// meets it scaled by Density; e.g. Minimum [40,20] at Density 1.5 needs at least 60x30.
    /// </summary>
    private bool Fits(string name,Rect rect)=>textures.TryGetValue(name,out var texture)&&texture&&
        sprites.TryGetValue(name,out var sprite)&&(sprite.Minimum.Length!=2||
        (rect.width>=sprite.Minimum[0]*Density&&rect.height>=sprite.Minimum[1]*Density));
    /// <summary>
    /// Acts only on Repaint events. A missing texture defers once to
    /// FantasyPolishLayout.OptionalAsset's substitute, without hover or selection. Otherwise the
    /// rect is aspect-fitted if required, snapped to pixels, sliced (cached), and each piece drawn
    /// tinted by brightness; hover draws the hover texture at hover alpha, and a selection color
    /// draws the mask at SelectionOpacity.
    /// </summary>
    private void Surface(string name,Rect rect,float density,float brightness=1,
        float interiorScale=1,float hover=0,Color? selection=null)
    {
        if(Event.current.type!=EventType.Repaint||rect.width<=0||rect.height<=0)return;
        if(!textures.TryGetValue(name,out var texture)||!texture)
        {
            var fallback=FantasyPolishLayout.OptionalAsset(name,false);
            // The substitute is tried only when it differs from name and has an entry in textures;
            // the nested call can fall back again in turn.
            if(fallback!=name&&textures.ContainsKey(fallback))Surface(fallback,rect,density,
                brightness,interiorScale);
            return;
        }
        var sprite=sprites[name];
        // Aspect fit: a 100x50 sprite in a 200x200 rect scales by min(2,4)=2 to 200x100, centered
        // with 50 above and below. Names starting icon_ are always fitted.
        if(sprite.PreserveAspect||name.StartsWith("icon_",System.StringComparison.Ordinal))
        {
            var scale=System.Math.Min(rect.width/sprite.Width,rect.height/sprite.Height);
            var width=sprite.Width*scale;var height=sprite.Height*scale;
            rect=new(rect.x+(rect.width-width)/2,rect.y+(rect.height-height)/2,width,height);
        }
        rect=PixelRect(rect);
        if(rect.width<=0||rect.height<=0)return;
        // drawn is the on-screen size of one source pixel in fixed spans: a negative Scale matches
        // rect height (48/24=2 for a 24-tall sprite in a 48-tall rect), otherwise Scale times
        // density.
        var drawn=sprite.Scale<0?rect.height/sprite.Height:sprite.Scale*density;
        var key=(name,rect.width,rect.height,drawn,PixelScale);
        if(!slices.TryGetValue(key,out var parts))
        {
            // Horizontal cuts center the ornament for CenterOrnament sprites and for divider and
            // tab_ sprites; cuts on both axes are rounded to the pixel grid by
            // FantasyPixelGrid.Cuts.
            var cutsX=FantasyPixelGrid.Cuts(FantasySliceAxis.Build(rect.width,sprite.X,sprite.FixedX,drawn,
                sprite.CenterOrnament||name=="divider"||name.StartsWith("tab_",System.StringComparison.Ordinal)),PixelScale);
            var cutsY=FantasyPixelGrid.Cuts(FantasySliceAxis.Build(rect.height,sprite.Y,sprite.FixedY,drawn),PixelScale);
            var list=new List<(Rect,Rect)>();
            // Column-major walk pairing each destination cell with its source UV. V is flipped (1
            // minus the lower cut over height) because Unity texture coordinates start at the
            // bottom while the cuts are applied from the top. Destination rects stay relative to
            // the snapped rect and are offset when drawn.
            for(var column=0;column<cutsX.Length-1;column++)for(var row=0;row<cutsY.Length-1;row++)
                list.Add((new((float)cutsX[column],(float)cutsY[row],
                    (float)(cutsX[column+1]-cutsX[column]),(float)(cutsY[row+1]-cutsY[row])),
                    new((float)(sprite.X[column]/sprite.Width),(float)(1-sprite.Y[row+1]/sprite.Height),
                    (float)((sprite.X[column+1]-sprite.X[column])/sprite.Width),
                    (float)((sprite.Y[row+1]-sprite.Y[row])/sprite.Height))));
            if(slices.Count>256)slices.Clear();
            slices[key]=parts=list.ToArray();
        }
        var oldColor=GUI.color;GUI.color=new(brightness,brightness,brightness,oldColor.a);
        foreach(var part in parts)
        {
            var piece=part.Item1;if(piece.width<=0||piece.height<=0)continue;
            // A piece is interior when it touches none of the four edges (with a small tolerance
            // on the far sides); only those are scaled by interiorScale, so the frame keeps full
            // brightness.
            var interior=interiorScale<1&&piece.x>0&&piece.y>0&&piece.xMax<rect.width-.001&&
                piece.yMax<rect.height-.001;
            var pieceBrightness=brightness*(interior?interiorScale:1);
            GUI.color=new(pieceBrightness,pieceBrightness,pieceBrightness,oldColor.a);
            piece.x+=rect.x;piece.y+=rect.y;
            GUI.DrawTextureWithTexCoords(piece,texture,part.Item2);
            // Overlays reuse the base UVs, so hover and mask textures are sampled with the base
            // sprite's slice layout.
            if(hover>0&&hoverTextures.TryGetValue(name,out var hoverTexture)&&hoverTexture)
            {
                GUI.color=new(pieceBrightness,pieceBrightness,pieceBrightness,
                    oldColor.a*System.Math.Clamp(hover,0,1));
                GUI.DrawTextureWithTexCoords(piece,hoverTexture,part.Item2);
            }
            if(selection.HasValue&&selectionMasks.TryGetValue(name,out var mask)&&mask)
            {
                var color=selection.Value;
                GUI.color=new(color.r,color.g,color.b,oldColor.a*SelectionOpacity);
                GUI.DrawTextureWithTexCoords(piece,mask,part.Item2);
            }
        }
        GUI.color=oldColor;
    }
    internal Vector2 PixelOffset{get;set;}
    /// <summary>
    /// Snaps each edge in physical pixels: add clipOrigin to reach outer GUI space, multiply by
    /// PixelScale, add PixelOffset, snap, then undo each step. Size comes from the snapped far
    /// edges rather than snapping width and height, so adjacent rects meet on the same pixel.
    /// </summary>
    private Rect PixelRect(Rect rect)
    {
        float X(float value)=>(float)((FantasyPixelGrid.Snap((value+clipOrigin.x)*PixelScale+PixelOffset.x)-PixelOffset.x)/PixelScale)-clipOrigin.x;
        float Y(float value)=>(float)((FantasyPixelGrid.Snap((value+clipOrigin.y)*PixelScale+PixelOffset.y)-PixelOffset.y)/PixelScale)-clipOrigin.y;
        var x=X(rect.x);var y=Y(rect.y);
        return new(x,y,X(rect.xMax)-x,Y(rect.yMax)-y);
    }
    internal void FantasyPanel(Rect rect,bool main=false)
        =>Surface(main?"panel_main_portrait":"panel_card",rect,Density);
    internal void FantasyDivider(Rect rect)=>Surface("divider",rect,Density);
    internal void FantasyPlayerCard(Rect rect,bool red)
        =>Surface(red?"player_card_red":"player_card_blue",rect,Density);
    /// <summary>
    /// Uses panel_inner when it fits; otherwise a dark fill with a four-sided accent border at 55%
    /// alpha, at least one unit thick.
    /// </summary>
    internal void WorkPanel(Rect rect,Color accent)
    {
        if(Fits("panel_inner",rect)){Surface("panel_inner",rect,Density);return;}
        PanelTheme.Fill(rect,new(.055f,.09f,.13f,.98f));
        var line=System.Math.Max(1,Density);var color=new Color(accent.r,accent.g,accent.b,.55f);
        PanelTheme.Fill(new(rect.x,rect.y,rect.width,line),color);
        PanelTheme.Fill(new(rect.x,rect.yMax-line,rect.width,line),color);
        PanelTheme.Fill(new(rect.x,rect.y,line,rect.height),color);
        PanelTheme.Fill(new(rect.xMax-line,rect.y,line,rect.height),color);
    }
    /// <summary>
    /// When OptionalAsset substitutes panel_main, it draws at 95% brightness with its interior at
    /// 48%.
    /// </summary>
    internal void FantasyModal(Rect rect)
    {
        var asset=FantasyPolishLayout.OptionalAsset("panel_modal_blue",Fits("panel_modal_blue",rect));
        if(asset=="panel_main"){Surface(asset,rect,Density,.95f,.48f);return;}
        Surface(asset,rect,Density);
    }
    /// <summary>
    /// A work_panel result means the procedural WorkPanel with a gold border is drawn instead of a
    /// sprite.
    /// </summary>
    internal void TooltipPanel(Rect rect)
    {
        var asset=FantasyPolishLayout.OptionalAsset("tooltip_frame",Fits("tooltip_frame",rect));
        if(asset=="work_panel")WorkPanel(rect,Gold);else Surface(asset,rect,Density);
    }
    internal void EmptySlot(Rect rect)
    {
        if(Fits("slot_empty",rect))Surface("slot_empty",rect,Density);
        else WorkPanel(rect,Metadata);
    }
    /// <summary>
    /// Procedural fallback when the status sprite does not fit, on a grid unit px of one eighteenth
    /// of the shorter side (2 for a 36-tall rect). Ready draws ten 2-unit squares whose y steps
    /// from 9 down to 13 units and back up to 8; waiting draws three 3-unit dots at x 3, 8 and 13
    /// units.
    /// </summary>
    internal void Readiness(Rect rect,bool ready)
    {
        var name=ready?"status_ready":"status_waiting";
        if(Fits(name,rect)){Surface(name,rect,Density);return;}
        WorkPanel(rect,ready?Success:Heading);
        var px=System.Math.Min(rect.width,rect.height)/18;
        if(ready)
            for(var i=0;i<10;i++)PanelTheme.Fill(new(rect.x+(3+i)*px,rect.y+(i<4?9+i:13-(i-4))*px,2*px,2*px),Success);
        else for(var i=0;i<3;i++)PanelTheme.Fill(new(rect.x+(3+5*i)*px,rect.y+8*px,3*px,3*px),Heading);
    }
    internal bool FlipButton(Rect rect,GUIStyle style,string id)=>
        FantasyButton(rect,"",style,id,asset:FantasyPolishLayout.OptionalAsset("card_flip_button",Fits("card_flip_button",rect)));
    /// <summary>
    /// A cost picks a card_rarity_ background from MapDraftCardVisual when it fits, else card_frame
    /// or its substitute. A panel_card substitute draws dimmed with a half-bright interior; other
    /// assets get the hover overlay and, for selected gradient cards, a selection mask tinted
    /// PickSurface for a Success accent and DiscardSurface otherwise. Non-gradient cards add a
    /// bottom accent line, doubled and joined by side bars when selected.
    /// </summary>
    internal void FantasyCard(Rect rect,Color accent,bool selected=false,bool gradient=false,int? cost=null)
    {
        var variant=cost.HasValue?MapDraftCardVisual.Background(cost.Value):"";
        var asset=FantasyPolishLayout.OptionalAsset("card_frame",Fits("card_frame",rect));
        if(variant.Length>0&&Fits(variant,rect))asset=variant;
        if(asset=="panel_card")Surface(asset,rect,Density,.9f,.5f);
        else Surface(asset,rect,Density,1,asset.StartsWith("card_rarity_",System.StringComparison.Ordinal)?.8f:1,
            GUI.enabled&&PointerVisible(rect)?1:0,
            gradient&&selected?accent==Success?PickSurface:DiscardSurface:null);
        if(gradient)return;
        var line=selected?2*Density:Density;
        PanelTheme.Fill(new(rect.x+4*Density,rect.yMax-5*Density,rect.width-8*Density,line),accent);
        if(selected)
        {
            PanelTheme.Fill(new(rect.x,rect.y,line,rect.height),accent);
            PanelTheme.Fill(new(rect.xMax-line,rect.y,line,rect.height),accent);
        }
    }
    /// <summary>
    /// Hover shows only while the application has focus, so a row does not stay lit when the window
    /// loses focus.
    /// </summary>
    internal void MenuRow(Rect rect,bool selected=false)
    {
        var asset=selected?"room_row_selected":"room_row_normal";
        Surface(asset,rect,Density,1,selected?.76f:1,
            GUI.enabled&&Application.isFocused&&PointerVisible(rect)?1:0);
    }
    /// <summary>
    /// Stretches the glow texture 16 units (times Density) beyond each side with a fixed tint whose
    /// alpha is scaled by strength clamped to 0..1; nothing draws before the glow has loaded.
    /// </summary>
    internal void GuidanceGlow(Rect rect,float strength)
    {
        if(Event.current.type!=EventType.Repaint||guidanceGlow==null||!guidanceGlow)return;
        var oldColor=GUI.color;
        GUI.color=new(.91f,.72f,.34f,oldColor.a*System.Math.Clamp(strength,0,1));
        var margin=16*Density;
        GUI.DrawTexture(new(rect.x-margin,rect.y-margin,rect.width+2*margin,rect.height+2*margin),
            guidanceGlow,ScaleMode.StretchToFill,true);
        GUI.color=oldColor;
    }
    /// <summary>
    /// The fill is the remaining fraction clamped to 0..1 (zero when total is not positive) inside
    /// a one-unit inset; e.g. 15 of 60 seconds on a 102-wide bar fills 25. It turns Error-colored
    /// at five or fewer remaining.
    /// </summary>
    internal void FantasyTimer(Rect rect,double remaining,double total)
    {
        var amount=total>0?System.Math.Clamp(remaining/total,0,1):0;
        WorkPanel(rect,Metadata);
        PanelTheme.Fill(new(rect.x+1,rect.y+1,(rect.width-2)*(float)amount,System.Math.Max(1,rect.height-2)),
            remaining<=5?Error:Active);
    }
    internal void QuietPanel(Rect rect)
    {
        PanelTheme.Fill(rect,new(.09f,.10f,.12f,.78f));
    }
    internal void Rule(Rect rect)
        =>PanelTheme.Fill(new(rect.x,rect.yMax-Density,rect.width,Density),new(.55f,.46f,.30f,.55f));
    /// <summary>
    /// Tints the white texture with color, alpha-blended so color's alpha shows through, and
    /// restores GUI.color afterwards.
    /// </summary>
    internal static void Blend(Rect rect,Color color)
    {
        var old=GUI.color;GUI.color=color;
        GUI.DrawTexture(rect,Texture2D.whiteTexture,ScaleMode.StretchToFill,true);
        GUI.color=old;
    }
    /// <summary>
    /// Scope that sets GUI.color to white while keeping its captured alpha and contentColor to
    /// white, restoring both on Dispose; used with using so drawing inside is not tinted by the
    /// caller.
    /// </summary>
    internal sealed class Colors : System.IDisposable
    {
        private readonly Color color=GUI.color,content=GUI.contentColor;
        internal Colors()
        {
            GUI.color=new(1,1,1,color.a);
            GUI.contentColor=Color.white;
        }
        public void Dispose(){GUI.color=color;GUI.contentColor=content;}
    }
    /// <summary>
    /// Base font sizes; Size scales one by density and rounds to even, never below 7; e.g. Body 17
    /// at density 0.5 gives 8.5, rounded to 8.
    /// </summary>
    internal static class Type
    {
        internal const int Brand=27,Tool=24,Section=19,Body=17,Secondary=15,Number=27,Button=17,Primary=19;
        internal static int Size(int size,float density)=>System.Math.Max(7,(int)System.Math.Round(size*density));
    }
    /// <summary>
    /// FantasySlidingSelection.Value yields the animated position for the selected index at now
    /// under the motion level (Off without Feedback), which FantasySegmentGeometry turns into a
    /// thumb rect. The thumb is drawn in a group clipped to the track interior, hence its rect is
    /// made interior-relative; finally keeps group and clip stacks balanced if drawing throws.
    /// </summary>
    internal void SliderSurface(Rect rect,int count,int selected,string id,double now)
    {
        // Without Feedback the null context concatenates as empty, giving a key of "/" plus id.
        var key=Feedback?.Context+"/"+id;
        if(!sliderMotion.TryGetValue(key,out var motion))
        {
            if(sliderMotion.Count>=32)sliderMotion.Clear();
            sliderMotion[key]=motion=new();
        }
        var value=motion.Value(selected,count,now,Feedback?.Options.Motion??FantasyMotionLevel.Off);
        Surface("input_field",rect,Density);
        var interior=FantasySegmentGeometry.Interior(rect.width,rect.height,Density);
        var thumb=FantasySegmentGeometry.Thumb(interior,count,value,Density);
        var area=new Rect(rect.x+(float)interior.X,rect.y+(float)interior.Y,(float)interior.Width,(float)interior.Height);
        BeginGroupClip(area);GUI.BeginGroup(area,GUIContent.none,GUIStyle.none);
        try{Surface("button_secondary",new((float)(thumb.X-interior.X),(float)(thumb.Y-interior.Y),
            (float)thumb.Width,(float)thumb.Height),Density);}
        finally{GUI.EndGroup();EndGroupClip();}
    }
    internal void InputSurface(Rect rect)
    {
        Surface("input_field",rect,Density,1,1,GUI.enabled&&PointerVisible(rect)?1:0);
    }
    /// <summary>
    /// The icon sits 4 units (times Density) inside the field and dims to 88% while hovered.
    /// </summary>
    internal void ActionIcon(Rect rect,string icon,bool hovered=false)
    {
        var active=GUI.enabled&&(hovered||PointerVisible(rect));
        Surface("input_field",rect,Density,1,1,active?1:0);
        Surface(icon,new(rect.x+4*Density,rect.y+4*Density,rect.width-8*Density,rect.height-8*Density),
            Density,active?.88f:1);
    }
    internal bool IconButton(Rect rect,string asset,GUIStyle style,string id)
        =>FantasyButton(rect,"",style,id,asset:asset);
    /// <summary>
    /// scrollDrag holds the prefixed id of the scroll view being dragged, empty when none;
    /// scrollGrab is the pointer's offset from the thumb top at grab time.
    /// </summary>
    private string scrollDrag="";float scrollGrab;
    /// <summary>
    /// Vertical scroll view with its own scrollbar: clamps and pixel-snaps position.y, handles bar
    /// clicks and drags, draws track and thumb only when content overflows, then opens
    /// GUI.BeginScrollView with empty styles and pushes a clip rect and origin. Must be paired with
    /// EndScroll; returns the position to keep for the next frame.
    /// </summary>
    internal Vector2 BeginScroll(Rect area,Vector2 position,Rect content,string id,bool interactive)
    {
        // Drag and wheel events reach Feedback before any handler below consumes them.
        if(Event.current.type is EventType.MouseDrag or EventType.ScrollWheel)Feedback?.Scrolled();
        area=PixelRect(area);
        position.y=(float)(FantasyPixelGrid.Snap(position.y*PixelScale)/PixelScale);
        id=Feedback?.Context+"/"+id;
        var scale=Density;
        var current=Event.current;
        // How far content can scroll; zero when it fits, which disables dragging and hides the
        // bar.
        var maxY=System.Math.Max(0,content.height-area.height);
        position.y=System.Math.Clamp(position.y,0,maxY);
        var bar=new Rect(area.xMax-16*scale,area.y,16*scale,area.height);
        // Thumb height is proportional to the visible fraction, at least 32 units but never taller
        // than the bar; e.g. a 300 area over 1200 content at density 1 gives 75 and travel 225.
        var thumbHeight=System.Math.Min(bar.height,System.Math.Max(32*scale,
            bar.height*area.height/System.Math.Max(1,content.height)));
        var travel=bar.height-thumbHeight;
        // Thumb top is position over maxY times travel; in that example, position 450 of maxY 900
        // puts it 112.5 below the bar top.
        var thumb=new Rect(bar.x+scale,bar.y+(maxY>0?position.y/maxY*travel:0),14*scale,thumbHeight);
        // Clears a drag whose button was released without a MouseUp reaching this view.
        if(!Input.GetMouseButton(0)&&current.type!=EventType.MouseUp)scrollDrag="";
        if(interactive&&maxY>0&&current.type==EventType.MouseDown&&current.button==0&&
            bar.Contains(LocalPointer))
        {
            Feedback?.Click(id+":scrollbar",FantasyCue.Primary);
            // A press on the thumb keeps the grab offset so it does not jump; a press on the track
            // centers the thumb under the pointer and scrolls there at once.
            scrollDrag=id;scrollGrab=thumb.Contains(LocalPointer)?LocalPointer.y-thumb.y:thumbHeight/2;
            position.y=FantasyScrollPosition.FromPointer(LocalPointer.y,bar.y,travel,scrollGrab,maxY);
            current.Use();
        }
        else if(interactive&&scrollDrag==id&&current.type==EventType.MouseDrag)
        {
            position.y=FantasyScrollPosition.FromPointer(LocalPointer.y,bar.y,travel,scrollGrab,maxY);
            current.Use();
        }
        else if(scrollDrag==id&&current.type==EventType.MouseUp)
        {
            scrollDrag="";current.Use();
        }
        if(maxY>0)
        {
            Surface("scrollbar_track",bar,scale);
            // Recomputed after input so the thumb shows this frame's position.
            thumb.y=bar.y+(maxY>0?position.y/maxY*travel:0);
            Surface("scrollbar_thumb",thumb,scale);
        }
        var topLeft=ToScreen(area.min);
        var bottomRight=ToScreen(area.max);
        var clip=Rect.MinMaxRect(topLeft.x,topLeft.y,bottomRight.x,bottomRight.y);
        // The clip is built in screen space before the view opens and intersected with the
        // enclosing clip; the new origin adds the area offset minus scroll and content offset, so
        // LocalPointer inside the view matches content coordinates.
        if(clipBounds.Count>0)clip=IntersectClip(clipBounds.Peek(),clip);
        var result=GUI.BeginScrollView(area,position,content,false,false,GUIStyle.none,GUIStyle.none,GUIStyle.none);
        clipBounds.Push(clip);
        clipOrigins.Push(clipOrigin);
        clipOrigin+=new Vector2(area.x-result.x-content.x,area.y-result.y-content.y);
        return result;
    }
    /// <summary>
    /// Tracks a GUI.BeginGroup for pointer and snapping math: call with the same area as the group
    /// and close with EndGroupClip in reverse order.
    /// </summary>
    internal void BeginGroupClip(Rect area)
    {
        var topLeft=ToScreen(area.min);
        var bottomRight=ToScreen(area.max);
        var clip=Rect.MinMaxRect(topLeft.x,topLeft.y,bottomRight.x,bottomRight.y);
        if(clipBounds.Count>0)clip=IntersectClip(clipBounds.Peek(),clip);
        clipBounds.Push(clip);
        clipOrigins.Push(clipOrigin);
        clipOrigin+=area.position;
    }
    internal void EndGroupClip()
    {
        clipOrigin=clipOrigins.Pop();
        clipBounds.Pop();
    }
    /// <summary>
    /// interactive is passed to GUI.EndScrollView as its scroll-wheel flag; the origin and clip
    /// pushed by BeginScroll are then restored.
    /// </summary>
    internal void EndScroll(bool interactive)
    {
        GUI.EndScrollView(interactive);
        clipOrigin=clipOrigins.Pop();
        clipBounds.Pop();
    }
    internal void DropdownPanel(Rect rect)
    {
        // The solid fill sits under the sprite so its transparent parts do not show content
        // beneath the dropdown.
        PanelTheme.Fill(rect,PanelTheme.Rgb(0x101D2C));
        if(Fits("panel_inner",rect)){Surface("panel_inner",rect,Density);return;}
        Surface("room_row_normal",rect,Density);
    }
    /// <summary>
    /// Draws an uncaptioned secondary button, then the text centered between arrow-width margins
    /// and cut to one line by TextFit.SingleLine. The shared style's color and alignment are
    /// restored after drawing.
    /// </summary>
    internal bool DropdownButton(Rect rect,string text,GUIStyle style,string id,bool open)
    {
        var clicked=FantasyButton(rect,"",style,id,asset:"button_secondary");
        var interaction=Feedback?.Control(id,rect,false,false,false,PointerVisible(rect))??default;
        var oldColor=style.normal.textColor;var oldAlignment=style.alignment;
        style.alignment=TextAnchor.MiddleCenter;
        style.normal.textColor=GUI.enabled?Color.Lerp(Text,Color.white,
            (float)interaction.Hover*.18f):Muted;
        var arrowWidth=System.Math.Min(24*Density,rect.height*.72f);
        var textRect=new Rect(rect.x+arrowWidth,rect.y+4*Density,
            System.Math.Max(1,rect.width-2*arrowWidth),rect.height-8*Density);
        Typography.Draw(textRect,TextFit.SingleLine(text,textRect.width,
            t=>style.CalcSize(new(t)).x),style);
        style.normal.textColor=oldColor;style.alignment=oldAlignment;
        return clicked;
    }
    internal bool FantasyTab(Rect rect,string text,GUIStyle style,string id,bool selected)
        =>FantasyButton(rect,text,style,id,false,selected,selected?"tab_active":"tab_inactive",
            selected?Text:Muted);
    internal bool FantasyRoomCard(Rect rect,GUIStyle style,string id,bool selected)
        =>FantasyButton(rect,"",style,id,false,selected,selected?"room_row_selected":"room_row_normal");
    /// <summary>
    /// The input: prefix keeps an input's feedback state apart from a button with the same id.
    /// </summary>
    internal bool FantasyInput(Rect rect,GUIStyle style,string id,bool focused=false)
        =>FantasyButton(rect,"",style,"input:"+id,false,false,"input_field",null,false,focused);
    /// <summary>
    /// Text starting with a checked or unchecked box and a space goes to Checkbox. Otherwise the
    /// asset is resolved, feedback state is read, and the face is drawn with brightness from hover,
    /// press, result and enabled state, plus result strips, a gold selection outline and pending
    /// dots. The click comes from an invisible GUI.Button over the rect, then the caption is fitted
    /// and drawn.
    /// </summary>
    internal bool FantasyButton(Rect rect,string text,GUIStyle style,string id,bool primary=false,
        bool selected=false,string asset=null,Color? caption=null,bool pending=false,bool focused=false)
    {
        if(text.StartsWith("☑ ",System.StringComparison.Ordinal)||
            text.StartsWith("☐ ",System.StringComparison.Ordinal))
            return Checkbox(rect,text,style,id);
        // At Density 1 a 100x30 rect is narrower than 4.2 times its height (126), so it gets
        // input_field; a 200x40 rect gets button_secondary.
        var resolved=asset??(primary?"button_primary":rect.width<rect.height*4.2f||
            rect.height<30*Density?"input_field":"button_secondary");
        var interaction=Feedback?.Control(id,rect,selected,focused,pending,PointerVisible(rect),
            FantasyHoverPolicy.Allows(resolved,rect.height/Density))??default;
        // Focus keeps hover strength at 70% or more.
        var amount=System.Math.Max((float)interaction.Hover,focused?.7f:0);
        var face=rect;
        if(Feedback?.Options.Motion==FantasyMotionLevel.Off)
            face.y+=(float)interaction.Press*1.5f*Density;
        var isPrimary=resolved=="button_primary"||resolved=="card_flip_button";
        var control=isPrimary||resolved.StartsWith("icon_",System.StringComparison.Ordinal);
        var baseBrightness=resolved=="tab_inactive"?.68f:resolved=="button_secondary"?.85f:1;
        // Primary and icon controls darken by up to 14% on hover and get no hover overlay; other
        // assets get the overlay through the last Surface argument instead.
        var brightness=baseBrightness*(control?1-amount*.14f:1);
        brightness*=1-(float)interaction.Press*.09f;
        if(interaction.State==FantasyVisualState.Success)brightness*=1.08f;
        // Disabled primary buttons drop to 23% brightness, all others to 48%.
        if(!GUI.enabled)brightness*=resolved=="button_primary"?.23f:.48f;
        Surface(resolved,face,Density,brightness,resolved=="room_row_selected"?.76f:
            resolved=="button_secondary"?.8f:1,
            GUI.enabled&&!control?amount:0);
        if(interaction.State is FantasyVisualState.Success or FantasyVisualState.Error)
        {
            var color=interaction.State==FantasyVisualState.Error?Error:Success;
            PanelTheme.Fill(new(rect.x+4,rect.yMax-3,rect.width-8,2),color);
        }
        if(GUI.enabled&&selected&&resolved!="room_row_selected"&&resolved!="tab_active")
        {
            var gold=Gold;
            PanelTheme.Fill(new(rect.x+3*Density,rect.y+4*Density,3*Density,rect.height-8*Density),gold);
            PanelTheme.Fill(new(rect.x+3,rect.y+3,rect.width-6,1),gold);
            PanelTheme.Fill(new(rect.x+3,rect.yMax-4,rect.width-6,1),gold);
            PanelTheme.Fill(new(rect.x+3,rect.y+3,1,rect.height-6),gold);
            PanelTheme.Fill(new(rect.xMax-4,rect.y+3,1,rect.height-6),gold);
        }
        if(pending)
            for(var i=0;i<3;i++)
                PanelTheme.Fill(new(rect.xMax-(18-i*4)*Density,rect.center.y-1,2*Density,2*Density),Muted);
        // Clicks are blocked while InputAllowed is false by disabling GUI for this button only;
        // the previous enabled state returns at once.
        var wasEnabled=GUI.enabled;GUI.enabled=wasEnabled&&InputAllowed;
        var clicked=GUI.Button(rect,GUIContent.none,style);
        GUI.enabled=wasEnabled;
        // Flip buttons, by asset or by a card-flip: id prefix, play the CardFlip cue; all others
        // play Primary.
        if(clicked)Feedback?.Click(id,asset=="card_flip_button"||id.StartsWith("card-flip:",System.StringComparison.Ordinal)?
            FantasyCue.CardFlip:FantasyCue.Primary);
        var oldColor=style.normal.textColor;
        style.normal.textColor=GUI.enabled?caption??(primary?PanelTheme.Rgb(0x100C07):
            selected?Heading:Text):Muted;
        // Tabs use fixed padding; other assets get their caption box from FantasyPolishLayout.
        var isTab=resolved is "tab_active" or "tab_inactive";
        var captionArea=FantasyPolishLayout.ButtonCaption(face.width,face.height,Density,
            resolved=="button_primary"||resolved=="button_secondary");
        var textRect=isTab?new Rect(face.x+12*Density,face.y+10*Density,
            face.width-24*Density,face.height-12*Density):new Rect(face.x+(float)captionArea.X,
            face.y+(float)captionArea.Y,(float)captionArea.Width,(float)captionArea.Height);
        if(text.Length>0)
        {
            var key=(text,textRect.width,textRect.height,style.fontSize,style.fontStyle);
            if(!captionCache.TryGetValue(key,out var fitted))
            {
                if(captionCache.Count>512)captionCache.Clear();
                // Two lines are allowed when the box is at least 2.35 font sizes tall; e.g.
                // fontSize 17 needs a height of 39.95 or more.
                fitted=TextFit.Words(text,textRect.width,textRect.height>=style.fontSize*2.35?2:1,
                    value=>style.CalcSize(new(value)).x);
                captionCache[key]=fitted;
            }
            text=fitted;
        }
        // Hover shifts text by up to 18% toward black on control assets and toward white on
        // others.
        if(GUI.enabled)style.normal.textColor=Color.Lerp(style.normal.textColor,
            control?Color.black:Color.white,amount*.18f);
        Typography.Draw(textRect,text,style);
        style.normal.textColor=oldColor;
        return clicked;
    }
    /// <summary>
    /// The first character sets the checked state and the first two characters are cut from the
    /// label. A label of two characters or fewer centers the box; otherwise the box sits 2 units in
    /// and the label starts 25 units in. The cue reports the transition, so a checked box plays
    /// CheckOff when clicked.
    /// </summary>
    private bool Checkbox(Rect rect,string text,GUIStyle style,string id)
    {
        var selected=text.StartsWith("☑",System.StringComparison.Ordinal);
        var interaction=Feedback?.Control(id,rect,selected,false,false,PointerVisible(rect))??default;
        var wasEnabled=GUI.enabled;GUI.enabled=wasEnabled&&InputAllowed;
        var clicked=GUI.Button(rect,GUIContent.none,style);
        GUI.enabled=wasEnabled;
        if(clicked)Feedback?.Click(id,selected?FantasyCue.CheckOff:FantasyCue.CheckOn);
        var box=System.Math.Min(16*Density,rect.height-4*Density);
        var square=new Rect(text.Length<=2?rect.x+(rect.width-box)/2:
            rect.x+2*Density,rect.y+(rect.height-box)/2,box,box);
        Surface(selected?"checkbox_checked":"checkbox_empty",square,Density,GUI.enabled?1:.48f,
            1,GUI.enabled?(float)interaction.Hover:0);
        var oldColor=style.normal.textColor;
        style.normal.textColor=GUI.enabled?Color.Lerp(Muted,Text,(float)interaction.Hover*.6f):Inactive;
        Typography.Draw(new Rect(rect.x+25*Density,rect.y,rect.width-25*Density,rect.height),
            text[2..],style);
        style.normal.textColor=oldColor;
        return clicked;
    }
    /// <summary>
    /// Destroys every texture the theme created, clears caches, stacks and scaling, and leaves
    /// loaded false.
    /// </summary>
    public void Dispose()
    {
        Feedback?.Dispose();Feedback=null;Typography.Dispose();
        foreach(var texture in selectionMasks.Values)if(texture)Object.Destroy(texture);
        selectionMasks.Clear();
        foreach(var texture in hoverTextures.Values)if(texture)Object.Destroy(texture);
        hoverTextures.Clear();
        if(guidanceGlow)Object.Destroy(guidanceGlow);guidanceGlow=null;
        foreach(var texture in textures.Values)if(texture)Object.Destroy(texture);
        textures.Clear();encoded.Clear();slices.Clear();clipBounds.Clear();
        sliderMotion.Clear();captionCache.Clear();clipOrigins.Clear();clipOrigin=default;
        PixelScale=1;PixelOffset=default;loaded=false;
    }
}
