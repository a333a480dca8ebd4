/*
 * Draws a reload countdown and ammo indicator for the local player, either beside the mouse cursor
 * or above the player's sprite. Initialize checks the game assembly hash and two private fields by
 * reflection, binds settings and subscribes to player events, and nothing else runs unless all of
 * that succeeds. LateUpdate samples the selected gun and its animator, passes a ReloadSample to
 * ReloadPhases, and stores the lamp, fill fraction, display and countdown text. OnGUI only reads
 * those fields during Repaint. Settings are re-read whenever the config file's write time changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using __Scripts.Guns;
using __Scripts.Systems;

namespace ScavlandReloadHUD {
public sealed class ReloadOverlay : MonoBehaviour {
    /// <summary>
    /// Initialize compares the SHA-256 of the game's Assembly-CSharp.dll with this value and
    /// disables the overlay on any mismatch.
    /// </summary>
    const string ExpectedHash = "059A9D4A801B4DE2B1659A6D98A0BD24651CD8B5EF57C8CA034EACECA9DB0EC5";
    /// <summary>
    /// These are the animator state names the overlay tracks. The hashes array holds their
    /// Animator.StringToHash values at the same indices, and Stage uses them to map a state hash
    /// back to a name.
    /// </summary>
    static readonly string[] Stages = { "Reload", "BoltRackOut", "BoltGetCartridge", "BoltInsertCartridge", "BoltRackIn",
        "PumpGetCartridge", "PumpInsertCartridge", "CycleAfterReload", "MoveHandsToRestPosition", "Cycle" };
    readonly Dictionary<string, AnimationClip> clips = new Dictionary<string, AnimationClip>();
    readonly GUIContent text = new GUIContent();
    readonly ReloadSample sample = new ReloadSample();
    readonly int[] hashes = new int[Stages.Length];
    FieldInfo stopAfterInsert, cursorRefreshFrame;
    bool nativeCursorReady;
    /// <summary>
    /// Spans of the magazine Reload clip, built from its events; CacheClips sets this to null when
    /// the Reload clip is missing.
    /// </summary>
    PhaseSpan[] magazinePhases;
    ReloadDisplay display;
    PlayerController player;
    Gun gun;
    SpriteRenderer bodyRenderer;
    Vector3 headOffset;
    Sprite cachedSprite;
    Vector2[] bodyVertices;
    GUIStyle style;
    Texture2D dot;
    int fittedTenths = -1;
    bool ready, subscribed, reloading, wasReloading, errorReported;
    MagazineLamp lamp = MagazineLamp.Hidden;
    float nextFind, scale, verticalOffset;
    /// <summary>
    /// lastTenths is the countdown in tenths of a second, so the label text is rebuilt only when it
    /// changes; -1 means none.
    /// </summary>
    int fontSize, lastTenths = -1;
    ConfigEntry<int> fontSetting;
    ConfigEntry<float> offsetSetting;
    ConfigEntry<string> modeSetting;
    ConfigEntry<float> horizontalSetting;
    ConfigEntry<float> cursorXSetting, cursorYSetting, barWidthSetting;
    bool cursorMode;
    float horizontalOffset, cursorX, cursorY, barWidth, ammoFraction;
    DateTime settingsStamp;
    float nextSettings;
    ConfigFile Config;
    ManualLogSource Logger;
    double insertEvent;

    internal void Initialize(ConfigFile config, ManualLogSource logger) {
        // OnGUI draws only with absolute rectangles, so the layout pass is turned off.
        Config=config; Logger=logger; useGUILayout=false;
        // Any failure below is logged and leaves ready false, so LateUpdate and OnGUI do nothing.
        try {
            using(var sha=SHA256.Create())
            using(var stream=File.OpenRead(Path.Combine(Paths.ManagedPath,"Assembly-CSharp.dll")))
                if(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","")!=ExpectedHash) throw new InvalidOperationException("Unsupported game build.");
            // This private flag is read each frame to learn whether the current single-round
            // reload stops after this insert. The overlay refuses to start if the field's name or
            // type differ.
            stopAfterInsert=typeof(Gun).GetField("_stopSingleRoundReloadAfterThisInsert",BindingFlags.Instance|BindingFlags.NonPublic);
            if(stopAfterInsert==null||stopAfterInsert.FieldType!=typeof(bool))
                throw new MissingFieldException("Reload interruption adapter changed.");
            // A positive value in this private counter is taken to mean the cursor has been placed
            // at least once.
            cursorRefreshFrame=typeof(PlayerCursorManager).GetField("_lastRefreshFrame",
                BindingFlags.Instance|BindingFlags.NonPublic);
            if(cursorRefreshFrame==null||cursorRefreshFrame.FieldType!=typeof(int))
                throw new MissingFieldException("Native cursor readiness adapter changed.");
            fontSetting=Config.Bind("Reload","FontSize",12,
                "Countdown maximum size at 1080p (6 to 12). Automatically shrinks to fit the magazine bar width.");
            offsetSetting=Config.Bind("Reload","OffsetAboveHead",8f,
                "Head mode: positive moves UP, negative DOWN, in pixels at 1080p (-300 to 300). Updates after Save.");
            horizontalSetting=Config.Bind("Reload","HeadOffsetX",0f,
                "Head mode: negative moves left, positive right (-200 to 200).");
            modeSetting=Config.Bind("Reload","Mode","cursor",
                "head = lamp and countdown above the player; cursor = magazine bar and countdown beside the mouse.");
            cursorXSetting=Config.Bind("Reload","CursorOffsetX",48f,
                "Cursor mode: horizontal gap in pixels at 1080p (-200 to 200).");
            cursorYSetting=Config.Bind("Reload","CursorOffsetY",40f,
                "Cursor mode: positive moves down, negative up (-200 to 200).");
            barWidthSetting=Config.Bind("Reload","BarWidth",40f,
                "Cursor magazine bar width at 1080p (20 to 100).");
            ReadSettings();
            for(int i=0;i<Stages.Length;i++) hashes[i]=Animator.StringToHash(Stages[i]);
            PlayerController.OnPlayerCreation+=OnPlayer; PlayerController.OnPlayerDestruction+=OnPlayerGone;
            subscribed=true; ready=true;
            Logger.LogInfo("Combined Reload overlay ready: head/cursor mode, magazine fill bar, projected sprite anchor and journal/trade/dialogue visibility gates. Settings apply after Save.");
        } catch(Exception e) { Logger.LogError("Reload HUD disabled: "+e); }
    }
    /// <summary>
    /// Resets all per-player caches, then stores a fallback head offset. It is 0.15 units above the
    /// top of the health collider, or 0.7 above the transform when there is no collider.
    /// </summary>
    void OnPlayer(PlayerController value) {
        player=value; gun=null; bodyRenderer=null; cachedSprite=null; bodyVertices=null;
        wasReloading=false;
        if(player==null||player.Transform==null) return;
        Vector3 fallback=player.Transform.position+Vector3.up*.7f;
        if(player.Health!=null&&player.Health.healthCollider!=null) {
            var bounds=player.Health.healthCollider.bounds;
            fallback=new Vector3(bounds.center.x,bounds.max.y+.15f,bounds.center.z);
        }
        headOffset=fallback-player.Transform.position;
        RefreshHeadAnchor();
    }

    /// <summary>
    /// Re-reads the sprite vertices only when the body renderer shows a different sprite.
    /// </summary>
    void RefreshHeadAnchor() {
        if(bodyRenderer==null&&player.AnimationController!=null) bodyRenderer=player.AnimationController.MainSpriteRenderer;
        if(bodyRenderer==null||bodyRenderer.sprite==null||!bodyRenderer.enabled) return;
        if(cachedSprite!=bodyRenderer.sprite) { cachedSprite=bodyRenderer.sprite; bodyVertices=cachedSprite.vertices; }
    }

    /// <summary>
    /// Projects each sprite vertex through the renderer's transform to screen space, mirroring it
    /// when the renderer is flipped. It returns the horizontal centre, the highest screen y (Unity
    /// screen y grows upward) and the nearest depth. Without usable vertices it projects the stored
    /// head offset instead.
    /// </summary>
    Vector3 HeadScreenPoint(Camera camera) {
        if(bodyRenderer==null||!bodyRenderer.enabled||bodyVertices==null||bodyVertices.Length==0)
            return camera.WorldToScreenPoint(player.Transform.position+headOffset);
        var matrix=bodyRenderer.localToWorldMatrix;
        float left=float.PositiveInfinity,right=float.NegativeInfinity,top=float.NegativeInfinity,
              depth=float.PositiveInfinity;
        foreach(var vertex in bodyVertices) {
            var point=camera.WorldToScreenPoint(matrix.MultiplyPoint3x4(new Vector3(
                bodyRenderer.flipX?-vertex.x:vertex.x,
                bodyRenderer.flipY?-vertex.y:vertex.y,
                0f)));
            left=Mathf.Min(left,point.x); right=Mathf.Max(right,point.x);
            top=Mathf.Max(top,point.y); depth=Mathf.Min(depth,point.z);
        }
        return new Vector3((left+right)*.5f,top,depth);
    }
    void OnPlayerGone() { player=null; gun=null; bodyRenderer=null; lamp=MagazineLamp.Hidden; reloading=wasReloading=false; }

    /// <summary>
    /// A missing UIManager counts as blocked.
    /// </summary>
    internal static bool UiBlocked() {
        var ui=TrueSingleton<UIManager>.Instance; if(ui==null) return true;
        return ui.IsCursorRequiredByAnyUI || ui.IsPlayerBookOpen || ui.IsCanvasEnabled(CanvasID.Journal)
            || ui.IsCanvasEnabled(CanvasID.Trade) || InventoryController.IsPlayerHandlingInventory()
            || ContainerInventory.IsPlayerInteractingWithContainer;
    }
    bool CanShow() {
        if(!ready||TrueSingleton<GameManager>.Instance==null||!TrueSingleton<GameManager>.Instance.IsCurrentSceneGameplay
            ||GameManager.IsGamePaused||GameManager.IsLoadingGame||Backend.SceneLoading.SceneLoader.IsLoadingScene||Time.timeScale<=0f
            ||player==null||player.Transform==null||player.Health==null||player.Health.CurrentValue<=0f) return false;
        return !UiBlocked();
    }
    void LateUpdate() {
        if(!ready) return;
        try {
            // Polls the config file's write time twice a second on unscaled time, so edits apply
            // even while paused. A changed stamp reloads the file and re-reads the settings.
            if(Time.unscaledTime>=nextSettings) { nextSettings=Time.unscaledTime+.5f; var stamp=File.GetLastWriteTimeUtc(Config.ConfigFilePath);
                if(stamp!=settingsStamp) { Config.Reload(); ReadSettings(); } }
            // Searches for a player once a second in case the creation event was missed.
            if(player==null&&Time.unscaledTime>=nextFind) { nextFind=Time.unscaledTime+1f;
                var found=UnityEngine.Object.FindFirstObjectByType<PlayerController>(); if(found!=null) OnPlayer(found); }
            // These are cleared first so that every early return below leaves nothing drawn.
            lamp=MagazineLamp.Hidden; reloading=false;
            if(!CanShow()||player.GunController==null) { wasReloading=false; return; }
            var cursor=PlayerCursorManager.Instance;
            // The cursor counts as ready once its refresh-frame counter is above 0, and OnGUI
            // waits for that in cursor mode.
            nativeCursorReady=cursor!=null&&(int)cursorRefreshFrame.GetValue(cursor)>0;
            RefreshHeadAnchor();
            var selected=player.GunController.GetSelectedGun();
            // A different gun invalidates the cached clips and the reload-start flag.
            if(selected!=gun) { gun=selected; wasReloading=false; clips.Clear(); }
            if(gun==null||!gun.HasMagazine) { wasReloading=false; return; }
            lamp=ReloadMath.Lamp(gun.AmmoCapacity,gun.AmmoCount);
            ammoFraction=(float)ReloadMath.Fraction(gun.AmmoCapacity,gun.AmmoCount);
            bool active=gun.IsReloading||gun.IsRacking;
            // Outside a reload the lamp still shows, but the countdown is reset so the next reload
            // rebuilds its text.
            if(!active) { wasReloading=false; lastTenths=-1; return; }
            var animator=gun.animatorController!=null?gun.animatorController.Animator:null;
            if(animator==null||!animator.isActiveAndEnabled) return;
            // Clips and event times are read once, on the first active frame of each reload.
            if(!wasReloading) CacheClips(animator); wasReloading=true;
            var current=animator.GetCurrentAnimatorStateInfo(0); string stage=Stage(current.shortNameHash);
            // During a blend, the destination state is used when it is a tracked stage, so the
            // countdown switches as soon as a transition starts.
            if(animator.IsInTransition(0)) { var next=animator.GetNextAnimatorStateInfo(0); var nextStage=Stage(next.shortNameHash);
                if(nextStage!=null) { current=next; stage=nextStage; } }
            AnimationClip clip;
            if(stage==null||!clips.TryGetValue(stage,out clip)||clip==null) return;
            bool pump=gun.SelectedFiringMechanism==GunSO.EFiringMechanism.Pump;
            string insertStage=pump?"PumpInsertCartridge":"BoltInsertCartridge";
            bool racking=pump&&animator.GetBool("NeedsRacking");
            // Rate combines the state speed, its multiplier and the animator speed. ReloadRate
            // uses the SpeedMultiplier parameter instead, for stages that are not playing yet.
            sample.Stage=stage; sample.Progress=current.normalizedTime; sample.Clip=clip.length; sample.Rate=current.speed*current.speedMultiplier*animator.speed;
            sample.ReloadRate=animator.GetFloat("SpeedMultiplier")*animator.speed; sample.AnimatorRate=animator.speed;
            // Close is the clip that ends the reload: CycleAfterReload for a pump gun that needs
            // racking, MoveHandsToRestPosition for other pump guns, and BoltRackIn otherwise.
            // Missing clips have length 0.
            sample.Get=Length("BoltGetCartridge"); sample.Insert=Length(insertStage); sample.Close=Length(pump?(racking?"CycleAfterReload":"MoveHandsToRestPosition"):"BoltRackIn");
            sample.InsertEvent=insertEvent; sample.Capacity=gun.AmmoCapacity; sample.Ammo=gun.AmmoCount;
            sample.Available=gun.AvailableAmmoInInventory; sample.Pump=pump; sample.NeedsRacking=racking;
            sample.StopAfterInsert=(bool)stopAfterInsert.GetValue(gun);
            display=ReloadPhases.Display(sample,magazinePhases);
            double remaining=display.Remaining;
            // Negative, non-finite or over-600-second estimates hide the countdown but keep the
            // lamp.
            if(remaining<0||double.IsNaN(remaining)||double.IsInfinity(remaining)||remaining>600) return;
            // The value is rounded up to tenths, so 1.23 s gives 13 and shows 1.3s, and the label
            // never shows less than the time left.
            int tenths=(int)Math.Ceiling(remaining*10);
            if(tenths!=lastTenths) { text.text=(tenths/10.0).ToString("0.0",CultureInfo.InvariantCulture)+"s"; lastTenths=tenths; }
            reloading=true;
        } catch(Exception e) { lamp=MagazineLamp.Hidden; reloading=false;
            if(!errorReported) { Logger.LogError("Reload HUD display error: "+e); errorReported=true; } }
    }
    /// <summary>
    /// Clamps each setting to its stated range and records the file's write time so LateUpdate does
    /// not reload it again. It also nulls style so that EnsureStyle rebuilds it with the new font
    /// size.
    /// </summary>
    void ReadSettings() {
        fontSize=Math.Max(6,Math.Min(12,fontSetting.Value)); verticalOffset=Mathf.Clamp(offsetSetting.Value,-300f,300f);
        horizontalOffset=Mathf.Clamp(horizontalSetting.Value,-200f,200f);
        cursorMode=string.Equals(modeSetting.Value,"cursor",StringComparison.OrdinalIgnoreCase);
        cursorX=Mathf.Clamp(cursorXSetting.Value,-200f,200f); cursorY=Mathf.Clamp(cursorYSetting.Value,-200f,200f);
        barWidth=Mathf.Clamp(barWidthSetting.Value,20f,100f);
        settingsStamp=File.GetLastWriteTimeUtc(Config.ConfigFilePath); style=null;
    }
    /// <summary>
    /// Reads the clip for each stage name from the override controller. With any other controller
    /// type the map stays empty and no countdown appears.
    /// </summary>
    void CacheClips(Animator animator) { clips.Clear(); insertEvent=0;
        var controller=animator.runtimeAnimatorController as AnimatorOverrideController; if(controller==null) return;
        foreach(var key in Stages) clips[key]=controller[key];
        magazinePhases=null;
        AnimationClip reload; AnimationEvent[] reloadEvents;
        if(clips.TryGetValue("Reload",out reload)&&reload!=null) {
            reloadEvents=reload.events; var phaseEvents=new PhaseEvent[reloadEvents.Length];
            for(int i=0;i<reloadEvents.Length;i++) phaseEvents[i]=new PhaseEvent
                { Name=reloadEvents[i].functionName, Time=reloadEvents[i].time };
            magazinePhases=ReloadPhases.Magazine(reload.length,phaseEvents);
        }
        AnimationClip insert;
        // Takes the first ReloadSingleBullet event of the insert clip for the firing mechanism in
        // use.
        if(clips.TryGetValue(gun.SelectedFiringMechanism==GunSO.EFiringMechanism.Pump?"PumpInsertCartridge":"BoltInsertCartridge",out insert)&&insert!=null)
            foreach(var ev in insert.events) if(ev.functionName=="ReloadSingleBullet") { insertEvent=ev.time; break; }
    }
    double Length(string key) { AnimationClip clip; return clips.TryGetValue(key,out clip)&&clip!=null?clip.length:0; }
    string Stage(int hash) { for(int i=0;i<hashes.Length;i++) if(hash==hashes[i]) return Stages[i]; return null; }
    /// <summary>
    /// Scale follows screen height relative to 1080, kept between 0.7 and 2.5, so a height of 1440
    /// gives about 1.33. A scale change or a null style rebuilds the style and forces a refit.
    /// </summary>
    void EnsureStyle() { float value=Mathf.Clamp(Screen.height/1080f,.7f,2.5f);
        if(style==null||value!=scale) { scale=value; fittedTenths=-1; style=new GUIStyle(GUI.skin.label) { alignment=TextAnchor.MiddleCenter, fontSize=Mathf.RoundToInt(Mathf.Min(fontSize,12)*scale),
            fontStyle=FontStyle.Normal, clipping=TextClipping.Clip, wordWrap=false, richText=false,
            padding=new RectOffset(0,0,0,0), margin=new RectOffset(0,0,0,0) }; }
        // Builds a 16x16 white disc whose alpha is 7.5 minus the distance from the centre,
        // clamped, giving an opaque core with a one-pixel soft edge.
        if(dot==null) { dot=new Texture2D(16,16,TextureFormat.RGBA32,false); var pixels=new Color[16*16];
            for(int y=0;y<16;y++) for(int x=0;x<16;x++) { float d=Mathf.Sqrt((x-7.5f)*(x-7.5f)+(y-7.5f)*(y-7.5f)); pixels[y*16+x]=new Color(1,1,1,Mathf.Clamp01(7.5f-d)); }
            dot.SetPixels(pixels); dot.Apply(); } }
    /// <summary>
    /// Shrinks the font one point at a time until the label fits inside the width minus 2 scaled
    /// pixels. It does this only when the shown tenths differ from the last fit.
    /// </summary>
    void FitCountdown(float width) {
        if(fittedTenths==lastTenths) return;
        style.fontSize=Mathf.Max(1,Mathf.RoundToInt(Mathf.Min(fontSize,12)*scale));
        while(style.fontSize>1&&style.CalcSize(text).x>width-2*scale) style.fontSize--;
        fittedTenths=lastTenths;
    }

    /// <summary>
    /// Draws the whole section at 0.28 alpha, then the leading progress fraction of it at full
    /// colour.
    /// </summary>
    void DrawSection(Rect rect, Color color, double progress) {
        GUI.color=new Color(color.r,color.g,color.b,.28f); GUI.DrawTexture(rect,Texture2D.whiteTexture);
        rect.width*= (float)progress; GUI.color=color;
        if(rect.width>0) GUI.DrawTexture(rect,Texture2D.whiteTexture);
    }
    void OnGUI() {
        // Only Repaint draws, and all values come from the last LateUpdate.
        if(Event.current.type!=EventType.Repaint) return; if((lamp==MagazineLamp.Hidden&&!reloading)||!CanShow()) return;
        // GUI colour, depth and matrix are restored in finally so that GUI drawn afterwards is
        // unaffected.
        Color oldColor=GUI.color; int oldDepth=GUI.depth; Matrix4x4 oldMatrix=GUI.matrix;
        try {
            var camera=CameraManager.MainCamera!=null?CameraManager.MainCamera:Camera.main; if(camera==null) return;
            // Gamepad aiming falls back to head placement even in cursor mode.
            bool cursorPlacement=cursorMode&&(InputManager.Instance==null||!InputManager.Instance.IsUsingGamepadAim);
            var nativeCursor=PlayerCursorManager.Instance;
            if(cursorPlacement&&(nativeCursor==null||!nativeCursorReady)) return;
            var headPoint=cursorPlacement?(Vector3)nativeCursor.CursorScreenPosition:HeadScreenPoint(camera);
            if(!cursorPlacement&&headPoint.z<=0f) return;
            if(!camera.pixelRect.Contains(new Vector2(headPoint.x,headPoint.y))) return;
            EnsureStyle(); GUI.depth=-110; GUI.matrix=Matrix4x4.identity;
            // Screen y is flipped to GUI coordinates, whose origin is top-left, before placing.
            float textHeight=16f*scale; HudPosition anchor=ReloadMath.Place(headPoint.x,Screen.height-headPoint.y,
                Screen.width,Screen.height,scale,cursorPlacement,cursorPlacement?cursorX:horizontalOffset,
                cursorPlacement?cursorY:verticalOffset,textHeight);
            // The bar centre is clamped so that its full width plus 2 scaled pixels stays on
            // screen.
            float barPixels=barWidth*scale; float x=Mathf.Clamp((float)anchor.X,barPixels/2+2*scale,Screen.width-barPixels/2-2*scale);
            float y=Mathf.Clamp((float)anchor.Y-7*scale,2*scale,Screen.height-33*scale);
            if(reloading) {
                Color fill=new Color(.3f,1f,.35f,1), load=new Color(1f,.88f,.12f,1);
                // The bar is split into two halves with a gap: the left half shows magazine
                // progress in green and the right half shows loading progress in yellow.
                float gap=2*scale, half=(barPixels-gap)/2, left=x-barPixels/2;
                float top=y+9*scale;
                GUI.color=new Color(0f,0f,0f,.85f);
                GUI.DrawTexture(new Rect(left,top,barPixels,4*scale),Texture2D.whiteTexture);
                DrawSection(new Rect(left,top,half,4*scale),fill,display.ReloadProgress);
                DrawSection(new Rect(left+half+gap,top,half,4*scale),load,display.LoadProgress);
                FitCountdown(barPixels);
                var r=new Rect(left,top+6f*scale,barPixels,textHeight);
                // A black copy one scaled pixel lower acts as a shadow. The text is yellow while
                // loading and green otherwise.
                GUI.color=new Color(0,0,0,.9f); GUI.Label(new Rect(r.x,r.y+scale,r.width,r.height),text,style);
                GUI.color=display.Loading?load:fill; GUI.Label(r,text,style);
            }
            if(lamp!=MagazineLamp.Hidden) {
                GUI.color=new Color(0,0,0,.85f);
                var backdrop=new Rect(x-barPixels*.5f,y,barPixels,6*scale);
                if(cursorPlacement) {
                    GUI.DrawTexture(backdrop,Texture2D.whiteTexture);
                } else {
                    GUI.DrawTexture(new Rect(x-5*scale,y-2*scale,10*scale,10*scale),dot);
                }
                GUI.color=lamp==MagazineLamp.Red?new Color(1,.18f,.16f,1):lamp==MagazineLamp.Green?new Color(.3f,1,.35f,1):new Color(1,.88f,.12f,1);
                if(cursorPlacement) {
                    var emptyColor=GUI.color;
                    GUI.color=new Color(emptyColor.r,emptyColor.g,emptyColor.b,.22f);
                    var bar=new Rect(backdrop.x+scale,backdrop.y+scale,backdrop.width-2*scale,
                        backdrop.height-2*scale);
                    GUI.DrawTexture(bar,Texture2D.whiteTexture);
                    // The empty part is drawn at 0.22 alpha, then the filled width is scaled by
                    // the ammo fraction.
                    GUI.color=emptyColor; bar.width*=ammoFraction;
                    if(bar.width>0) GUI.DrawTexture(bar,Texture2D.whiteTexture);
                } else {
                    GUI.DrawTexture(new Rect(x-3*scale,y,6*scale,6*scale),dot);
                }
            }
        } finally { GUI.color=oldColor; GUI.depth=oldDepth; GUI.matrix=oldMatrix; }
    }
    /// <summary>
    /// Unsubscribes the static player events and frees the dot texture.
    /// </summary>
    void OnDestroy() { ready=false; if(subscribed) { PlayerController.OnPlayerCreation-=OnPlayer; PlayerController.OnPlayerDestruction-=OnPlayerGone; } if(dot!=null) Destroy(dot); }
}
}
