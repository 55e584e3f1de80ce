/*
 * Runs a script-driven tile area: it keeps per-process lists of actors and zones, answers script
 * commands about them, tests moves against block geometry and other actors, and draws the visible
 * part of the area each frame. Setting or moving the primary actor calls LoadIt, which queues
 * arrays of blocks to load and to unload. A background thread loads those blocks from files and
 * publishes one combined block, which Tick then swaps into myCurrentBlock on the main loop. Render
 * and the collision helpers read only myCurrentBlock, so new geometry shows up at the first Tick
 * after the worker finishes. X and Y are tile cells, while Z steps by 5 per level and each level
 * lifts a sprite 16 pixels on screen.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using GustFront;
using System.Drawing;

using RVII;
using StdAreaEngine;
using SharpDX;
using SharpDX.Direct3D9;
using ActionProcessInfo = GustFront.ScriptEngine.ActionProcessInfo;
using System.Threading;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Color = System.Drawing.Color;

public class AreaEngine : RVIIEngine {

  /// <summary>
  /// A named box that scripts can place in an area and query. Scripts can read its extent through
  /// GetMember, and PrimaryActor_Moved checks it against the primary actor to build the entered
  /// list.
  /// </summary>
  private class Zone : Element, IBounds {

    private Cuboid myBounds = Cuboid.Zero;

    public Zone(string tagName, Cuboid bounds) : base(tagName) {
      myBounds = bounds;
    }

    /// <summary>
    /// Serves X, Y and Z as the box origin and Width, Height and Depth as its lengths, with names
    /// compared case-insensitively. Any other name falls through to the base Element so that
    /// declared data still works.
    /// </summary>
    public override bool GetMember(string name, GustFront.ScriptValue[] @params, out GustFront.ScriptValue result) {
      if (Util.CaseInsensitiveEquals(name, "X")) {
        result = myBounds.X.Source;
      } else if (Util.CaseInsensitiveEquals(name, "Y")) {
        result = myBounds.Y.Source;
      } else if (Util.CaseInsensitiveEquals(name, "Z")) {
        result = myBounds.Z.Source;
      } else if (Util.CaseInsensitiveEquals(name, "Width")) {
        result = myBounds.X.Length;
      } else if (Util.CaseInsensitiveEquals(name, "Height")) {
        result = myBounds.Y.Length;
      } else if (Util.CaseInsensitiveEquals(name, "Depth")) {
        result = myBounds.Z.Length;
      } else {
        return base.GetMember(name, @params, out result);
      }
      return true;
    }
    public override bool SetMember(string name, GustFront.ScriptValue[] @params) {
      return base.SetMember(name, @params);
    }

    public Cuboid Bounds {
      get { return myBounds; }
    }
  }

  /// <summary>
  /// Per-process state created by cmdBeginAreaProcess. Each dictionary is paired with a list
  /// holding the same objects: the dictionary serves tag lookups and the list keeps insertion
  /// order, which AddActor uses for OrderInClass.
  /// </summary>
  private class AreaInfo {

    public Area Area;
    public Dictionary<string, Actor> ActorDic = CollectionUtil.CreateCaseInsensitiveDictionary<Actor>(128);
    public List<Actor> Actors = new List<Actor>(128);
    public Dictionary<string, Zone> ZoneDic = CollectionUtil.CreateCaseInsensitiveDictionary<Zone>(16);
    public List<AreaEngine.Zone> Zones = new List<AreaEngine.Zone>(16);

    /// <summary>
    /// Actors and zones that overlapped the primary actor at its last move, rebuilt from scratch by
    /// PrimaryActor_Moved.
    /// </summary>
    public List<IBounds> EnteringBounds = new List<IBounds>(4);
  }

  /// <summary>
  /// The actor the view and block loading follow. CurrentArea derives from it, so while it is null
  /// nothing is drawn from blocks and LoadIt does nothing.
  /// </summary>
  private IGlobalActor myPrimaryActor;
  private Thread myBlockLoadingThread;
  /// <summary>
  /// Set by the worker thread when it dies, and taken and rethrown by Tick so the failure surfaces
  /// on the main loop.
  /// </summary>
  private Exception myBlockLoadingThreadException;
                     
  /// <summary>
  /// Released once per queued pair of arrays. Each wait in the worker consumes one release and
  /// dequeues two arrays.
  /// </summary>
  private Semaphore myLoadingSignal = new Semaphore(0, 100);
  /// <summary>
  /// Holds arrays in pairs: the blocks to load, then the blocks to unload. Both the producer and
  /// the worker lock on this queue itself.
  /// </summary>
  private Queue<Area.AreaBlock[]> myLoadingBlocks = new Queue<Area.AreaBlock[]>(4);
  /// <summary>
  /// Hand-off slot between threads. The worker writes it with Interlocked.Exchange and Tick empties
  /// it the same way, so the current block is only replaced on the main loop.
  /// </summary>
  private Area.AreaBlock myLoadedBlock;
  private Area.AreaBlock myCurrentBlock = new Area.AreaBlock(null, null);

  /// <summary>
  /// Null means the view follows the primary actor. Otherwise it is a fixed pixel point set by
  /// SetViewCenter.
  /// </summary>
  private Point? myViewCenter = null;
  /// <summary>
  /// Pixel shift added to the view after centering, set by ShiftView.
  /// </summary>
  private Point myViewSift;
  private int myBackground;

  /// <summary>
  /// Rectangles passed to SetThere on the current block every Tick. They are reapplied each time
  /// because a freshly loaded block replaces myCurrentBlock. LoadIt clears them when the area
  /// changes.
  /// </summary>
  private List<System.Drawing.Rectangle> geo_overwrite = new List<System.Drawing.Rectangle>();

  private IList<GeometryData> myPrevVisibleGeometry;
  private List<ShaderInfo> myEffects = new List<ShaderInfo>();

  private Dictionary<ActionProcessInfo, AreaInfo> myAreaInfoMap = new Dictionary<ActionProcessInfo, AreaInfo>();

  /// <summary>
  /// Default visibility spans every non-negative coordinate, so nothing is filtered until
  /// ChangeVisibility narrows it.
  /// </summary>
  private Cuboid myVisibility = new Cuboid(new Vector(0, int.MaxValue), new Vector(0, int.MaxValue), new Vector(0, int.MaxValue));

  public AreaEngine(GustFront.Action.UnregisterActionCallback unreg, ModuleInfo script, ScriptValue[] args)
    : base(unreg, script, args) {
    // The loader runs for the engine's whole life and exits when EndOfAction signals it with an
    // empty queue. IsBackground keeps it from holding the process open.
    myBlockLoadingThread = new Thread(BlockLoadingThreadProc);
    myBlockLoadingThread.IsBackground = true;
    myBlockLoadingThread.Name = "Block Loading Thread";
    myBlockLoadingThread.Start();
  }

  public override void EndOfAction() {
    // Clearing the queue and then releasing makes the worker wake, find no pair, and break out of
    // its loop.
    lock (myLoadingBlocks) {
      myLoadingBlocks.Clear();
      myLoadingSignal.Release();
    }
    base.EndOfAction();
  }

  /// <summary>
  /// Gives each new actor an OrderInClass one above the last actor in the list, or 1 if it is the
  /// first. After a removal, numbering continues from whichever actor is now last. A duplicate tag
  /// makes the dictionary Add throw before the list is touched.
  /// </summary>
  private void AddActor(ActionProcessInfo api, Actor theActor) {
    var info = myAreaInfoMap[api];
    info.ActorDic.Add(theActor.Tag, theActor);
    info.Actors.Add(theActor);
    if (info.Actors.Count > 1) {
      theActor.OrderInClass = info.Actors[info.Actors.Count - 2].OrderInClass + 1;
    } else {
      theActor.OrderInClass = 1;
    }
  }

  private void RemoveActor(ActionProcessInfo api, Actor theActor) {
    var info = myAreaInfoMap[api];
    info.Actors.Remove(theActor);
    info.ActorDic.Remove(theActor.Tag);
  }
  /// <summary>
  /// Looks up the AreaInfo of the script process running now. It returns null when that process was
  /// not started through BeginAreaProcess.
  /// </summary>
  private AreaInfo ActorInCurrentProcess {
    get {
      if (myAreaInfoMap.ContainsKey(CurrentThread.Process)) {
        return myAreaInfoMap[CurrentThread.Process];
      } else {
        return null;
      }
    }
  }

  /// <summary>
  /// Linear scan over all processes that returns the first AreaInfo bound to the area. Render uses
  /// it to find the actors of the primary actor's area.
  /// </summary>
  private AreaInfo GetAreaInfo(Area a) {
    foreach (var info in myAreaInfoMap.Values) {
      if (info.Area == a) {
        return info;
      }
    }
    return null;
  }

  private Area CurrentArea {
    get {
      if (myPrimaryActor == null) {
        return null;
      } else {
        return (Area)myPrimaryActor.Area;
      }
    }
  }

  /// <summary>
  /// Drops the AreaInfo after the base class ends the process, so its actors and zones are no
  /// longer drawn or tested.
  /// </summary>
  protected override void EndProcess(ActionProcessInfo api) {
    base.EndProcess(api);
    myAreaInfoMap.Remove(api);
  }

  /// <summary>
  /// Sort key for drawing: null first, then ascending Z, Y and X, so later entries are painted over
  /// earlier ones. In the same cell the draw order is Area, Vehicle, Actor, then Hero. Within one
  /// class a lower OrderInClass sorts later: for OrderInClass 1 against 2, the comparison returns 2
  /// - 1 = 1, so the actor numbered 1 is drawn on top.
  /// </summary>
  private static int GeometryOrdering(GeometryData g1, GeometryData g2) {
    if (g1 == g2) {
      return 0;
    }
    if (g1 == null && g2 != null) {
      return -1;
    }
    if (g1 != null && g2 == null) {
      return 1;
    }
    if (g1.Z != g2.Z) {
      return g1.Z - g2.Z;
    }
    if (g1.Y != g2.Y) {
      return g1.Y - g2.Y;
    }
    if (g1.X != g2.X) {
      return g1.X - g2.X;
    }

    IRenderable r1 = g1.R;
    IRenderable r2 = g2.R;
    if (r1 is Hero) {
      if (r2 is Hero) {
        return ((Hero)g2.R).OrderInClass - ((Hero)g1.R).OrderInClass;
      } else {
        return 1;
      }
    }
    if (r1 is Actor) {
      if (r2 is Actor) {
        return ((Actor)r2).OrderInClass - ((Actor)r1).OrderInClass;
      } else if (r2 is Hero) {
        return -1;
      } else {
        return 1;
      }
    }
    if (r1 is Vehicle) {
      if (r2 is Vehicle) {
        return ((Vehicle)r2).OrderInClass - ((Vehicle)r1).OrderInClass;
      }
      if (!(r2 is Area)) {
        return -1;
      }else{
        return 1;
      }    
    }
    if (r1 is Area) {
      if (r2 is Area) {
        return 0;
      } else {
        return -1;
      }
    }

    return 0;
  }

  /// <summary>
  /// Maps a texture number to its 32-pixel cell, row-major. The sign only marks mirroring, so abs
  /// is taken first. For example, with tex -7 on a 256-pixel-wide sheet there are 8 cells per line
  /// and index 6, giving the source rectangle (192, 0, 32, 32).
  /// </summary>
  private static System.Drawing.Rectangle CalcSourceBounds(int tex, int cellsInLine) {
    return new System.Drawing.Rectangle((Math.Abs(tex) - 1) % cellsInLine * 32, (Math.Abs(tex) - 1) / cellsInLine * 32, 32, 32);
  }

  public override void Render(IGraphicsDevice r) {
    var g = (GraphicsObjects)r;

    var info = GetAreaInfo(this.CurrentArea);

    if (info != null) {
      // When following the actor, the view is centered on its tile and raised 16 pixels per Z
      // level. For example, with a 640x480 view and the actor at (10, 5, Z 10), X = 320 + (32 -
      // 640) / 2 = 16 and Y = 160 + (32 - 480) / 2 - 32 = -96, before the actor's pixel offset and
      // the view shift are added.
      var viewBounds = RVIIManager.Global.GetViewBounds();
      if (!myViewCenter.HasValue) {
        var loc = myPrimaryActor.Bounds.Location;

        viewBounds.X = loc.X * 32 + (32 - viewBounds.Width) / 2;
        viewBounds.Y = loc.Y * 32 + (32 - viewBounds.Height) / 2;
        viewBounds.Offset(0, myPrimaryActor.Bounds.Z.Source / 5 * -16);
        viewBounds.Offset(myPrimaryActor.Offset);
      } else {
        viewBounds.X = myViewCenter.Value.X - viewBounds.Width / 2;
        viewBounds.Y = myViewCenter.Value.Y - viewBounds.Height / 2;
      }
      viewBounds.Offset(myViewSift);

      // Widens the view to whole 32-pixel tiles for the geometry query. From the example above, X
      // 16 gets Width 640 + 32 and X 0, and the Width and Height checks then round any leftover up
      // to a multiple of 32.
      Rectangle matchedViewBounds = viewBounds;
      if (matchedViewBounds.X % 32 != 0) {
        matchedViewBounds.Width += 32 - matchedViewBounds.Width % 32;
        matchedViewBounds.X -= matchedViewBounds.X % 32;
      }
      if (matchedViewBounds.Width % 32 != 0) {
        matchedViewBounds.Width += 32 - matchedViewBounds.Width % 32;
      }
      if (matchedViewBounds.Y % 32 != 0) {
        matchedViewBounds.Height += 32 - matchedViewBounds.Height % 32;
        matchedViewBounds.Y -= matchedViewBounds.Y % 32;
      }
      if (matchedViewBounds.Height % 32 != 0) {
        matchedViewBounds.Height += 32 - matchedViewBounds.Height % 32;
      }
      // 動く壁のため、マージンも含める
      matchedViewBounds.Inflate(32, 32);

      // The block returns its visible cells already filtered by the background setting and the
      // visibility box. Actor parts are appended after them and everything is sorted together.
      myPrevVisibleGeometry = myCurrentBlock.GetVisibleGeometry(matchedViewBounds, myBackground, myVisibility);
      List<GeometryData> order;
      if (myPrevVisibleGeometry != null) {
        order = new List<GeometryData>(myPrevVisibleGeometry.Count * 2);
        order.AddRange(myPrevVisibleGeometry);
      } else {
        order = new List<GeometryData>(256);
      }

      // Collects drawable actors: this area's script actors, then vehicles and heroes whose Area
      // is the current area. Anything without a material or texture info is skipped.
      List<IActor> actors = new List<IActor>(info.Actors.Count + 8);
      foreach (var actor in info.Actors) {
        if (actor.Visible && actor.Material != null && actor.TextureInfo != null) {
          actors.Add(actor);
        }
      }
      foreach (Vehicle vehicle in Element.GetElements("Vehicle")) {
        if (vehicle.Area == this.CurrentArea && vehicle.Visible && vehicle.Material != null && vehicle.TextureInfo != null) {
          actors.Add(vehicle);
        }
      }
      foreach (Hero hero in Element.GetElements("Hero")) {
        if (hero.Area == this.CurrentArea && hero.Visible && hero.Material != null && hero.TextureInfo != null) {
          actors.Add(hero);
        }
      }
      foreach (var actor in actors) {
        var location = actor.Bounds;
        if (myVisibility.IntersectsWith(location)) {
          // Each actor part is culled against the widened view in screen pixels, with its Z lift
          // applied. The GeometryData it adds keeps the unlifted pixel Y and the raw Z, so sorting
          // and the later Z lift work the same as for block cells.
          foreach (GeometryData g0 in actor.GetCurrentGeometry()) {
            if (matchedViewBounds.IntersectsWith(new System.Drawing.Rectangle(
              (location.X.Source + g0.X) * 32 + actor.Offset.X,
              (location.Y.Source + g0.Y) * 32 + actor.Offset.Y - (location.Z.Source + g0.Z) / 5 * 16,
              32,
              32))) {
              var item = new GeometryData(actor);
              item.X = (location.X.Source + g0.X) * 32 + actor.Offset.X;
              item.Y = (location.Y.Source + g0.Y) * 32 + actor.Offset.Y;
              item.Z = location.Z.Source + g0.Z;
              item.T = g0.T;
              order.Add(item);
            }
          }
        }
      }
      order.Sort(GeometryOrdering);

      TextureInfo currentTextureInfo = null;
      int currentTextureNumber = 0;
      System.Drawing.Rectangle currentSource = System.Drawing.Rectangle.Empty;
      float dir = 1;
      // Point filtering keeps the magnified pixel art sharp.
      g.SpriteBatch.Device.SetSamplerState(0, SamplerState.MagFilter, TextureFilter.Point);
      for (int i = 0; i < order.Count; i++) {
        var d = order[i];
        // Cells with texture 0 are never drawn. The source rectangle and mirror direction are
        // recomputed only when the texture or its number changes from the previous entry.
        if (d.R.TextureInfo != null && d.T.Tex != 0) {
          if (currentTextureInfo != d.R.TextureInfo || d.T.Tex != currentTextureNumber) {
            currentTextureInfo = d.R.TextureInfo;
            currentTextureNumber = d.T.Tex;
            currentSource = CalcSourceBounds(currentTextureNumber, currentTextureInfo.Instance.GetLevelDescription(0).Width / 32);
            if (currentTextureNumber > 0) {
              dir = 1;
            } else {
              dir = -1;
            }
          }
          Vector2 position = Vector2.Zero;
          // The area's Mag data turns on a 2x scale: positions are doubled and shifted by half the
          // view size so the magnified picture stays centered.
          if (this.CurrentArea.GetData("Mag").AsBoolean()) {
            position = new Vector2(
              (d.X - viewBounds.X) * 2 - viewBounds.Width / 2,
              (d.Y - d.Z / 5 * 16 - viewBounds.Y) * 2 - viewBounds.Height / 2);
            // A mirrored sprite is scaled by -1 about its left edge, so it is shifted one tile
            // (32, or 64 after the 2x magnification) to land in the same cell. The translation
            // comes after the scale, so the magnified 64 is added here.
            if (dir == -1) {
              position.X += 64;
            }
            g.SpriteBatch.Transform =
              Matrix.Scaling(dir * 2, 2, 1) *
              Matrix.Translation(position.X, position.Y, 0);
          } else {
            position = new Vector2(
              d.X - viewBounds.X,
              d.Y - d.Z / 5 * 16 - viewBounds.Y);
            // Unmagnified mirror case: the -1 X scale flips the sprite to the left of its origin,
            // so one 32-pixel tile is added to keep it in its cell.
            if (dir == -1) {
              position.X += 32;
            }
            g.SpriteBatch.Transform =
              Matrix.Scaling(dir, 1, 1) *
              Matrix.Translation(position.X, position.Y, 0);
          }

          g.SpriteBatch.Draw(currentTextureInfo.Instance, GSConv.Color(Color.White), GSConv.Rectangle(currentSource));
          // The transform is reset after each sprite so later drawing by the base class starts
          // from identity.
          g.SpriteBatch.Transform = Matrix.Identity;
        }
      }
    }
    // Full-screen effects run in the order they were added, after the area sprites and whether or
    // not an area was drawn.
    foreach (var effect in myEffects) {
      base.ApplyFullScreenEffect(r, effect.Instance);
    }

    base.RenderAllProcess(r);
    base.Render(r);
  }

  /// <summary>
  /// X and Y here are the actor's Source plus the part's cell offset. Z is snapped down to a
  /// multiple of 5. moverFloor starts at 99, so a part higher than 99 still leaves it at 99.
  /// </summary>
  private IList<GeometryData> GetActorGeometry(IActor theActor, out int moverFloor, out int moverCeiling) {
    moverCeiling = 0;
    moverFloor = 99;
    List<GeometryData> result = new List<GeometryData>(4);
    // Bounds are read for every part, so each part is placed relative to the actor's current
    // origin.
    foreach (GeometryData geometry in theActor.GetCurrentGeometry()) {
      var location = theActor.Bounds;
      GeometryData newItem = new GeometryData(theActor);
      newItem.X = location.X.Source + geometry.X;
      newItem.Y = location.Y.Source + geometry.Y;
      newItem.Z = (location.Z.Source + geometry.Z) / 5 * 5;
      newItem.T = geometry.T;
      moverCeiling = Math.Max(newItem.Z, moverCeiling);
      moverFloor = Math.Min(newItem.Z, moverFloor);
      result.Add(newItem);
    }
    return result;
  }

  /// <summary>
  /// Builds a box around the actor's parts that reaches one cell past them on every side
  /// horizontally and covers whole Z levels. For a single part at (0, 0, 0), X spans -1 to 1 (left
  /// -1, width 3) and Z spans one level of depth 5. Only the current process's script actors are
  /// tested against that box, not heroes or vehicles.
  /// </summary>
  private IActor[] GetAroundActors(IActor center) {
    List<IActor> result = new List<IActor>(4);
    int left = int.MaxValue, right = int.MinValue, top = int.MaxValue, bottom = int.MinValue, ceiling = int.MaxValue, floor = int.MinValue;

    foreach (var geometry in center.GetCurrentGeometry()) {
      left = Math.Min(geometry.X - 1, left);
      right = Math.Max(geometry.X + 2, right);
      top = Math.Min(geometry.Y - 1, top);
      bottom = Math.Max(geometry.Y + 2, bottom);
      ceiling = Math.Min(geometry.Z / 5 * 5, ceiling);
      floor = Math.Max((geometry.Z / 5 + 1) * 5, floor);
    }

    var centerloc = center.Location;
    Cuboid theActorLocation = new Cuboid(
      new Vector(centerloc.X.Source + left, right - left),
      new Vector(centerloc.Y.Source + top, bottom - top),
      new Vector(centerloc.Z.Source / 5 * 5 + ceiling, floor - ceiling));

    foreach (var testActor in this.ActorInCurrentProcess.Actors) {
      if (testActor != center) {
        if (theActorLocation.IntersectsWith(testActor.Bounds)) {
          result.Add(testActor);
        }
      }
    }
    return result.ToArray();
  }

  /// <summary>
  /// Scans down from the actor's lowest level in steps of 5 under each lowest part and returns the
  /// first Z where the block has geometry. It returns 0 when nothing is found.
  /// </summary>
  private int GetGroundLevel(Area theArea, IActor theActor) {
    int theActorFloor, theActorCeiling, g;
    IList<GeometryData> theActorGeometry = GetActorGeometry(theActor, out theActorFloor, out theActorCeiling);

    foreach (GeometryData geometry in theActorGeometry) {
      if (geometry.Z == theActorFloor) {
        for (g = theActorFloor; g >= 0; g -= 5) {
          if (myCurrentBlock.GetThere(geometry.X, geometry.Y, g) != null) {
            return g;
          }
        }
      }
    }
    return 0;
  }

  /// <summary>
  /// Three-way result: true when some part shares a snapped cell with another actor's part and
  /// their collision bits overlap; false when parts share cells but no bits overlap; null when no
  /// part shares a cell at all. Only the first visible hero with OrderInClass 1 in this process's
  /// area is a candidate, along with visible vehicles and the script actors. thereActor ends as the
  /// last actor met in a shared cell.
  /// </summary>
  private bool? TestCollisionWithActor(IActor theActor, IList<GeometryData> moverGeo, out IActor thereActor) {
    thereActor = null;
    List<IActor> otherActors = new List<IActor>(100);
    foreach (Hero hero in Element.GetElements("Hero")) {
      if (hero.OrderInClass == 1 && hero.Area == this.ActorInCurrentProcess.Area && hero.Visible) {
        otherActors.Add(hero);
        break;
      }
    }
    foreach (Vehicle vehicle in Element.GetElements("Vehicle")) {
      if (vehicle.Area == this.ActorInCurrentProcess.Area && vehicle.Visible) {
        otherActors.Add(vehicle);
      }
    }
    foreach (var item in ActorInCurrentProcess.Actors) {
      otherActors.Add(item);
    }
    otherActors.Remove(theActor);

    foreach (var geometry in moverGeo) {
      int x = geometry.X;
      int y = geometry.Y;
      int z = geometry.Z;
      int c = geometry.T.C;
      foreach (IActor locatedActor in otherActors) {
        var locatedActorLocation = locatedActor.Bounds;
        foreach (var locatedActorGeometry in locatedActor.GetCurrentGeometry()) {
          int lx = locatedActorLocation.X.Source + locatedActorGeometry.X;
          if (lx == x) {
            int ly = locatedActorLocation.Y.Source + locatedActorGeometry.Y;
            if (ly == y) {
              int lz = (locatedActorLocation.Z.Source + locatedActorGeometry.Z) / 5 * 5;
              if (lz == z) {
                thereActor = locatedActor;
                // With no shared bits the rest of this actor's parts are skipped and the search
                // moves on to the next actor, keeping thereActor.
                if ((c & locatedActorGeometry.T.C) == 0) {
                  break;
                } else {
                  return true;
                }
              }
            }
          }
        }
      }
    }
    if (thereActor != null) {
      return false;
    } else {
      return null;
    }
  }

  /// <summary>
  /// Finds the highest ground under the actor's lowest parts. thereGeo receives that cell's
  /// geometry, with the block's Area as its owner, and thereZ tracks the best height so far.
  /// Returns true when the ground found last has collision bits in common with the part, or when no
  /// ground exists. With ignoreCollision it returns true only if no ground was found, and actors
  /// are not checked, which is how cmdGetGroundMaterial reads the ground material.
  /// </summary>
  private bool CheckGroundCollision(Area theArea, IActor theActor, bool ignoreCollision, ref GeometryData thereGeo) {
    int theActorCeiling, theActorFloor;
    IList<GeometryData> theActorGeometry = GetActorGeometry(theActor, out theActorFloor, out theActorCeiling);
    int thereZ = 0;
    bool collision = false;
    foreach (GeometryData geometry in theActorGeometry) {
      if (geometry.Z == theActorFloor) {
        for (int g = theActorFloor; g >= 0; g -= 5) {
          if (g >= thereZ) {
            GeometryTexture there = myCurrentBlock.GetThere(geometry.X, geometry.Y, g);
            if (there != null) {
              GeometryData geo = new GeometryData(myCurrentBlock.Area);
              geo.X = geometry.X;
              geo.Y = geometry.Y;
              geo.Z = g;
              geo.T = there;
              thereGeo = geo;
              thereZ = g;
              if (ignoreCollision || (there.C & geometry.T.C) == 0) {
                collision = true;
              } else {
                collision = false;
              }
              break;
            }
          }
        }
      }
    }
    if(!ignoreCollision) {
      // Drops the actor's parts onto the ground height so the actor test compares cells at their
      // landing Z. A definite actor result overrides the ground result.
      foreach (GeometryData g in theActorGeometry) {
        g.Z += thereZ - theActorFloor;
      }
      bool? result2 = TestCollisionWithActor(theActor, theActorGeometry, out IActor thereActor);
      if (result2 != null) {
        return result2.Value;
      } else {
        return !collision;
      }
    }else{
      return !collision;
    }
  }

  /// <summary>
  /// Returns true when the move to location collides. Stepping to a cell with no ground at Z 0
  /// always collides, and thereZ is then left at 0.
  /// </summary>
  private bool TestCollision(IActor theActor, Point location, out IActor thereActor, out int thereZ) {
    // The geometry list is a fresh copy from GetActorGeometry, so moving its parts to the target
    // cell does not move the actor.
    int theActorFloor, theActorCeiling;
    IList<GeometryData> theActorGeometry = GetActorGeometry(theActor, out theActorFloor, out theActorCeiling);
    thereActor = null;
    thereZ = 0;
    if (theActor == myPrimaryActor) {
      thereZ = 0;
    }
    Cuboid theActorLocation = theActor.Bounds;
    Point diff = new Point(location.X - theActorLocation.Location.X, location.Y - theActorLocation.Location.Y);
    foreach (GeometryData g in theActorGeometry) {
      // 新しい座標でのジオメトリを取得
      g.X += diff.X;
      g.Y += diff.Y;
      if (myCurrentBlock.GetThere(g.X, g.Y, 0) == null) {
        return true;
      }
    }
    bool collided = false;

    // 地面に着地(移動後の)していないかつホバーでないか調べる
    if (!(theActor is Vehicle && ((Vehicle)theActor).IsHover)) {
      // オリジナルだともっとゴチャゴチャしているけど、結局theActorFloorの方が低い時にtheFloor+5をチェックした所で・・・
      foreach (GeometryData g in theActorGeometry) {
        if (g.Z == theActorFloor) {
          // A lowest part may land one level up, level, or one level down, tried in that order.
          // For an actor at floor 10 with ground at 15 in the target cell, 15 is found first and
          // thereZ becomes 15. Heights below the current thereZ are skipped, so the highest
          // landing among parts wins.
          foreach (int g2 in new int[] { g.Z + 5, g.Z, g.Z - 5 }) {
            if (g2 >= thereZ) {
              if (myCurrentBlock.GetThere(g.X, g.Y, g2) != null) {
                thereZ = Math.Max(thereZ, g2);
                collided = true;
                break;
              }
            }
          }
        }
      }
    } else {
      // ホバー・落下しているアクターは、問答無用で衝突にしているっぽい
      thereZ = theActorFloor;
      collided = true;
    }

    // ホバーを除いて、地面に着地している時に2段アクターを乗り上げた時に天井ブロックがあると通れない・・・
    // フチあり床の時も対象：文字「E」
    if (collided) {
      // Here collided means footing was found. Each part then checks the five Z units from its
      // landed height upward, and any cell whose collision bits overlap the part clears collided,
      // which makes the move blocked.
      foreach (GeometryData g in theActorGeometry) {
        for (int i = 0; i < 5; i++) {
          int theCeiling = g.Z - theActorFloor + thereZ + i;
          GeometryTexture there = myCurrentBlock.GetThere(g.X, g.Y, theCeiling);
          if (there != null && (there.C & g.T.C) != 0) {
            collided = false;
            break;
          }
        }
        if (!collided) {
          break;
        }
      }
    }
    // Shifts every part by the landing height minus the old floor before the actor test. The actor
    // result, when not null, replaces the geometry result.
    foreach (GeometryData g in theActorGeometry) {
      g.Z += thereZ - theActorFloor;
    }

    bool? result2 = TestCollisionWithActor(theActor, theActorGeometry, out thereActor);
    if (result2 != null) {
      return result2.Value;
    } else {
      return !collided;
    }
  }

  /// <summary>
  /// Reads three consecutive script values as a single cell: X and Y one unit long and Z one level
  /// (5 units) deep.
  /// </summary>
  private static Cuboid ParseCuboid(ScriptValue[] @params, int start) {
    return new Cuboid(new Vector(@params[start].AsInt32(), 1), new Vector(@params[start + 1].AsInt32(), 1), new Vector(@params[start + 2].AsInt32(), 5));
  }

  /// <summary>
  /// Turns an inclusive start and end pair into origin and length. For example, 3 and 7 give origin
  /// 3 and length 5.
  /// </summary>
  private static Vector ParseVectorST(ScriptValue[] @params, int source_index, int target_index) {
    int s = @params[source_index].AsInt32();
    return new Vector(s, @params[target_index].AsInt32() - s + 1);
  }

  /// <summary>
  /// One process per area: if the area already has one, its existing handle is returned and no new
  /// process starts. Otherwise params[1] names the module, the remaining values are its arguments,
  /// and a new AreaInfo is bound to the new process.
  /// </summary>
  private ScriptValue cmdBeginAreaProcess(ScriptValue[] @params) {
    Area area = (Area)@params[0].Instance;
    foreach (var pair in myAreaInfoMap) {
      if (pair.Value.Area == area) {
        return new ScriptValue(pair.Key);
      }
    }

    var api = base.BeginProcess(RVIIManager.Global.ParseModule(@params[1].AsString()), CollectionUtil.ToArray(@params, 2));
    var info = new AreaInfo();
    myAreaInfoMap.Add(api, info);
    info.Area = area;
    return new ScriptValue(api);
  }
  
  /// <summary>
  /// With no arguments it returns the process's Area. With a tag, it looks in the process's actors,
  /// then its zones, then among global elements, where only a Hero or Vehicle is returned; anything
  /// else yields null.
  /// </summary>
  private ScriptValue cmdGetAreaObject(ScriptValue[] @params) {
    var info = ActorInCurrentProcess;
    if (info != null && @params.Length == 0) {
      return new ScriptValue(info.Area);
    }

    string actorTag = @params[0].AsString();
    if (info != null) {
      if (info.ActorDic.ContainsKey(actorTag)) {
        return new ScriptValue(info.ActorDic[actorTag]);
      } else if (info.ZoneDic.ContainsKey(actorTag)) {
        return new ScriptValue(info.ZoneDic[actorTag]);
      }
    }

    Element element = Element.GetElement(actorTag);
    if (element is Hero || element is Vehicle) {
      return new ScriptValue(element);
    }
    return null;

  }

  /// <summary>
  /// Rebuilds the entered list for the running process from every actor and zone whose bounds
  /// overlap the primary actor, then queues block loading for the new position.
  /// </summary>
  private void PrimaryActor_Moved(object sender, EventArgs e) {
    var info = this.ActorInCurrentProcess;
    if (info != null) {
      info.EnteringBounds.Clear();
      foreach (var actor in info.Actors) {
        if (actor.Bounds.IntersectsWith(myPrimaryActor.Bounds)) {
          info.EnteringBounds.Add(actor);
        }
      }
      foreach (var zone in info.Zones) {
        if (zone.Bounds.IntersectsWith(myPrimaryActor.Bounds)) {
          info.EnteringBounds.Add(zone);
        }
      }
    }
    LoadIt();
  }

  private ScriptValue cmdGetPrimaryActor(ScriptValue[] @params) {
    return new ScriptValue(myPrimaryActor);
  }
  /// <summary>
  /// Moves the PositionChanged handler from the old primary actor to the new one, and reloads
  /// blocks only if the area or location differs between them. It returns the previous primary
  /// actor.
  /// </summary>
  private ScriptValue cmdSetPrimaryActor(ScriptValue[] @params) {
    Area oldArea = null;
    Cuboid oldLocation = Cuboid.Zero;
    Area newArea = null;
    Cuboid newLocation = Cuboid.Zero;

    var result = myPrimaryActor;
    if (myPrimaryActor != null) {
      oldArea = myPrimaryActor.Area;
      oldLocation = myPrimaryActor.Location;
      myPrimaryActor.PositionChanged -= PrimaryActor_Moved;
    }
    myPrimaryActor = (IGlobalActor)@params[0].Instance;
    if (myPrimaryActor != null) {
      newArea = myPrimaryActor.Area;
      newLocation = myPrimaryActor.Location;
      myPrimaryActor.PositionChanged += PrimaryActor_Moved;
    }
    if (oldArea != newArea || oldLocation != newLocation) {
      LoadIt();
    }
    return new ScriptValue(result);
  }

  private ScriptValue cmdAddActor(ScriptValue[] @params) {
    // Arguments: tag, then X, Y and Z for a one-cell cuboid. Exactly six arguments also set the
    // material (index 4) and motion (index 5).
    Actor theActor = new Actor(@params[0].AsString(), ParseCuboid(@params, 1));
    if (@params.Length == 6) {
      theActor.Material = (ActorMaterial)@params[4].Instance;
      theActor.Motion = @params[5].AsString();
    }
    AddActor(this.CurrentThread.Process, theActor);
    return new ScriptValue(theActor);
  }
  private ScriptValue cmdRemoveActor(ScriptValue[] @params) {
    Actor theActor = null;
    if (this.ActorInCurrentProcess.ActorDic.TryGetValue(@params[0].AsString(), out theActor)) {
      RemoveActor(this.CurrentThread.Process, theActor);
      return true;
    } else {
      return false;
    }
  }
  private ScriptValue cmdGetActor(ScriptValue[] @params) {
    Actor theActor = null;
    this.ActorInCurrentProcess.ActorDic.TryGetValue(@params[0].AsString(), out theActor);
    return new ScriptValue(theActor);
  }
  private ScriptValue cmdGetActors(ScriptValue[] @params) {
    var result = CollectionUtil.CreateStdList(this.ActorInCurrentProcess.Actors);
    return new ScriptValue(result);
  }

  private ScriptValue cmdAddZone(ScriptValue[] @params) {
    // Four arguments give a one-cell zone at X, Y, Z. Otherwise seven arguments give inclusive X
    // and Y ranges and floor and ceiling levels; the extra 5 covers the ceiling level itself, so
    // floor 0 and ceiling 10 give depth 15.
    Cuboid bounds;
    if (@params.Length == 4) {
      bounds = ParseCuboid(@params, 1);
    } else {
      int x = @params[1].AsInt32();
      int z = @params[2].AsInt32();
      int floor = @params[3].AsInt32();
      int right = @params[4].AsInt32();
      int bottom = @params[5].AsInt32();
      int ceiling = @params[6].AsInt32();
      bounds = new Cuboid(new Vector(x, right - x + 1), new Vector(z, bottom - z + 1), new Vector(floor, ceiling - floor + 5));
    }
    Zone zone = new Zone(@params[0].AsString(), bounds);
    this.ActorInCurrentProcess.Zones.Add(zone);
    this.ActorInCurrentProcess.ZoneDic.Add(zone.Tag, zone);
    return new ScriptValue(zone);
  }
  private ScriptValue cmdGetZone(ScriptValue[] @params) {
    Zone theZone = null;
    this.ActorInCurrentProcess.ZoneDic.TryGetValue(@params[0].AsString(), out theZone);
    return new ScriptValue(theZone);
  }
  private ScriptValue cmdGetZones(ScriptValue[] @params) {
    // The query is a single cell built from three arguments. The result lists every zone of the
    // running process whose box overlaps it.
    Cuboid queryBounds = ParseCuboid(@params, 0);
    IList zones = CollectionUtil.CreateStdList();
    foreach (Zone zone in this.ActorInCurrentProcess.Zones) {
      if (zone.Bounds.IntersectsWith(queryBounds)) {
        zones.Add(zone);
      }
    }
    return new ScriptValue(zones);
  }
  private ScriptValue cmdIsInZone(ScriptValue[] @params) {
    Zone theZone = (Zone)@params[0].Instance;
    return theZone.Bounds.IntersectsWith(ParseCuboid(@params, 1));
  }

  private ScriptValue cmdTestCollision(ScriptValue[] @params) {
    // Returns a three-item list: whether the move is blocked, the actor met in a shared cell (or
    // null), and the landing Z.
    var result = CollectionUtil.CreateStdList(3);
    IActor theActor;
    bool r1 = TestCollision((IActor)@params[0].Instance, new Point(@params[1].AsInt32(), @params[2].AsInt32()), out theActor, out int r3);
    result.Add(r1);
    result.Add(theActor);
    result.Add(r3);
    return new ScriptValue(result);
  }
  private ScriptValue cmdGetAroundActors(ScriptValue[] @params) {
    var result = CollectionUtil.CreateStdList();
    foreach (IActor a in GetAroundActors((IActor)@params[0].Instance)) {
      result.Add(a);
    }
    return new ScriptValue(result);
  }
  private ScriptValue cmdGetEnteredBoundsList(ScriptValue[] @params) {
    var result = CollectionUtil.CreateStdList();
    foreach (var b in this.ActorInCurrentProcess.EnteringBounds) {
      result.Add(((Element)b).Tag);
    }
    return new ScriptValue(result);
  }
  private ScriptValue cmdGetGroundMaterial(ScriptValue[] @params) {
    GeometryData geo = null;
    // Ground is looked up with collision ignored, only to get its geometry. It returns that cell's
    // material value, or 0 when no ground is under the primary actor.
    this.CheckGroundCollision(myPrimaryActor.Area, myPrimaryActor, true, ref geo);
    return geo != null ? geo.T.M : 0;
  }

  private ScriptValue cmdChangeGeometry(ScriptValue[] @params) {
    var rect = new Rectangle(@params[0].AsInt32(), @params[1].AsInt32(), @params[2].AsInt32(), @params[3].AsInt32());
    // Each rectangle is stored once. It takes effect from the next Tick and stays until the area
    // changes.
    if (!geo_overwrite.Contains(rect)) {
      geo_overwrite.Add(rect);
    }
    return null;
  }

  private ScriptValue cmdLoadGeometry(ScriptValue[] @params) {
    LoadIt();
    return null;
  }

  private ScriptValue cmdAnimateArea(ScriptValue[] @params) {
    // The second script value is passed on minus 1.
    this.ActorInCurrentProcess.Area.SetAreaMaterial(
      @params[0].AsInt32(),
      @params[1].AsInt32() - 1,
      @params[2].AsInt32());
    return null;
  }
  private ScriptValue cmdGetActorData(ScriptValue[] @params) {
    IActor theActor = (IActor)@params[0].Instance;
    var name = @params[1].AsString();
    ScriptValue result = null;
    // Arguments after the name are passed as member parameters. A missing member throws instead of
    // returning a value.
    if (theActor.GetMember(name, CollectionUtil.ToArray(@params, 2, @params.Length - 2), out result)) {
      return result;
    } else {
      throw new Exception("指定されたデータは存在しません。");
    }
  }

  private ScriptValue cmdTryGetActorData(ScriptValue[] @params) {
    IActor theActor = (IActor)@params[0].Instance;
    var name = @params[1].AsString();
    ScriptValue result = null;
    // params[2] is the output variable, so member parameters start at index 3. The variable is
    // written only when it is a variable reference and the member exists.
    if (theActor.GetMember(name, CollectionUtil.ToArray(@params, 3, @params.Length - 3), out result)) {
      if (ScriptEngine.IsVarRef(@params[2])) {
        ScriptEngine.SetToVariable(@params[2], result.Instance);
      }
      return true;
    } else {
      return false;
    }
  }

  private ScriptValue cmdSetActorData(ScriptValue[] @params) {
    IActor theActor = (IActor)@params[0].Instance;
    var name = @params[1].AsString();
    ScriptValue result = null;
    // Declares the data name when it does not exist yet, then sets it with every value from index
    // 2 on. It returns what GetMember gave before the set.
    if (!theActor.GetMember(name, CollectionUtil.ToArray(@params, 2, @params.Length - 3), out result)) {
      theActor.DeclareData(name);
    }
    theActor.SetMember(name, CollectionUtil.ToArray(@params, 2, @params.Length - 2));
    return result;
  }

  private ScriptValue cmdAddAreaEffect(ScriptValue[] @params) {
    // Effects are looked up as global elements by tag. The same shader can be added more than
    // once.
    var shaderInfo = (ShaderInfo)Element.GetElement(@params[0].AsString());
    myEffects.Add(shaderInfo);
    return new ScriptValue(shaderInfo);
  }

  private ScriptValue cmdRemoveAreaEffect(ScriptValue[] @params) {
    return myEffects.Remove((ShaderInfo)@params[0].Instance);
  }

  private ScriptValue cmdChangeVisibility(ScriptValue[] @params) {
    // Argument counts: 0 resets to the full range; 2 sets Z; 4 sets X and Y as x1, y1, x2, y2; 6
    // sets all three as x1, y1, z1, x2, y2, z2. Ranges are inclusive, and any other count leaves
    // visibility unchanged.
    if (@params.Length == 0) {
      myVisibility = new Cuboid(new Vector(0, int.MaxValue), new Vector(0, int.MaxValue), new Vector(0, int.MaxValue));
    } else if (@params.Length == 2) { // Z
      myVisibility.Z = ParseVectorST(@params, 0, 1);
    } else if (@params.Length == 4) { // X Y
      myVisibility.X = ParseVectorST(@params, 0, 2);
      myVisibility.Y = ParseVectorST(@params, 1, 3);
    } else if (@params.Length == 6) { // X Y Z
      myVisibility.X = ParseVectorST(@params, 0, 3);
      myVisibility.Y = ParseVectorST(@params, 1, 4);
      myVisibility.Z = ParseVectorST(@params, 2, 5);
    }
    return null;
  }

  private ScriptValue cmdChangeBGTex(ScriptValue[] @params) {
    if (@params.Length == 0) {
      myBackground = 0;
    } else if (@params.Length == 1) {
      myBackground = @params[0].AsInt32();
    }

    return null;
  }
  /// <summary>
  /// Pixel offset applied to the view in both follow and fixed modes.
  /// </summary>
  private ScriptValue cmdShiftView(ScriptValue[] @params) {
    myViewSift.X = @params[0].AsInt32();
    myViewSift.Y = @params[1].AsInt32();
    return null;
  }

  /// <summary>
  /// Returns the view to following the primary actor.
  /// </summary>
  private ScriptValue cmdLinkView(ScriptValue[] @params) {
    myViewCenter = null;
    return null;
  }

  /// <summary>
  /// In follow mode this is the pixel center of the primary actor's tile, plus its offset and minus
  /// 16 per Z level.
  /// </summary>
  private ScriptValue cmdGetViewCenter(ScriptValue[] @params) {
    Point result;
    if (!myViewCenter.HasValue) {
      var loc = myPrimaryActor.Bounds.Location;
      result = new Point(loc.X * 32 + 16 + myPrimaryActor.Offset.X, loc.Y * 32 + 16 + myPrimaryActor.Offset.Y - myPrimaryActor.Bounds.Z.Source / 5 * 16);
    } else {
      result = myViewCenter.Value;
    }
    return new ScriptValue(new PointWrapper(result));
  }

  private ScriptValue cmdSetViewCenter(ScriptValue[] @params) {
    myViewCenter = new Point(@params[0].AsInt32(), @params[1].AsInt32());
    return null;
  }

  /// <summary>
  /// Copies the base command map and adds the area commands. A name already in the base map would
  /// make Add throw.
  /// </summary>
  protected override IDictionary<string, CommandImpl> GetCommandMap() {
    var commandMap = new Dictionary<string, CommandImpl>(base.GetCommandMap());
    commandMap.Add("BeginAreaProcess", cmdBeginAreaProcess);
    commandMap.Add("GetAreaObject", cmdGetAreaObject);
    commandMap.Add("GetPrimaryActor", cmdGetPrimaryActor);
    commandMap.Add("SetPrimaryActor", cmdSetPrimaryActor);
    commandMap.Add("AddActor", cmdAddActor);
    commandMap.Add("RemoveActor", cmdRemoveActor);
    commandMap.Add("GetActor", cmdGetActor);
    commandMap.Add("GetActors", cmdGetActors);
    commandMap.Add("AddZone", cmdAddZone);
    commandMap.Add("GetZone", cmdGetZone);
    commandMap.Add("GetZones", cmdGetZones);
    commandMap.Add("IsInZone", cmdIsInZone);
    commandMap.Add("TestCollision", cmdTestCollision);
    commandMap.Add("GetAroundActors", cmdGetAroundActors);
    commandMap.Add("GetEnteredBoundsList", cmdGetEnteredBoundsList);
    commandMap.Add("GetGroundMaterial", cmdGetGroundMaterial);
    commandMap.Add("ChangeGeometry", cmdChangeGeometry);
    commandMap.Add("AnimateArea", cmdAnimateArea);
    commandMap.Add("LoadGeometry", cmdLoadGeometry);
    commandMap.Add("GetActorData", cmdGetActorData);
    commandMap.Add("TryGetActorData", cmdTryGetActorData);
    commandMap.Add("SetActorData", cmdSetActorData);
    commandMap.Add("AddAreaEffect", cmdAddAreaEffect);
    commandMap.Add("RemoveAreaEffect", cmdRemoveAreaEffect);
    commandMap.Add("ChangeVisibility", cmdChangeVisibility);
    commandMap.Add("ChangeBGTex", cmdChangeBGTex);
    commandMap.Add("ShiftView", cmdShiftView);
    commandMap.Add("LinkView", cmdLinkView);
    commandMap.Add("GetViewCenter", cmdGetViewCenter);
    commandMap.Add("SetViewCenter", cmdSetViewCenter);
    return commandMap;
  }

  private void BlockLoadingThreadProc() {
    Area theArea = null;
    Area.AreaBlock[] oldBlocks = new Area.AreaBlock[0];
    try {
      while (true) {
        // Each release brings one pair of arrays. An empty queue means EndOfAction asked the loop
        // to stop.
        myLoadingSignal.WaitOne();
        Area.AreaBlock[] loadingBlocks;
        Area.AreaBlock[] disposingBlocks;
        lock (myLoadingBlocks) {
          if (myLoadingBlocks.Count > 0) {
            loadingBlocks = myLoadingBlocks.Dequeue();
            disposingBlocks = myLoadingBlocks.Dequeue();
          } else {
            // ローディングブロックがセットされていなかったら何もしない
            break;
          }
        }
        // Unloading runs before loading. When the area changes, LoadIt lists every block for
        // disposal, so blocks that are also in the loading array are unloaded and then read again.
        foreach (Area.AreaBlock block in disposingBlocks) {
          if (block.IsLoaded) {
            block.Unload();
          }
        }
        foreach (Area.AreaBlock block in loadingBlocks) {
          theArea = block.Area;
          if (block.IsLoaded == false) {
            try {
              // Block geometry is read from the Area/<area tag>/Block/<block name>.ini path. A
              // failure is wrapped with the block name and ends the worker through the outer
              // catch.
              block.LoadGeometry(RVIIManager.Global.GetStreamToRead(Util.CombinePath("Area", block.Area.Tag, "Block", block.Name + ".ini")));
            } catch (Exception e) {
              throw new Exception(string.Format("ブロック {0} の読み込みに失敗しました。", block.Name), e);
            }
          }
        }
        // Publishes a new combined block only when the set of loaded blocks changed. For example,
        // old {A, B} and new {B, A} publish nothing, while new {A, C} or a different count
        // publishes.
        if (loadingBlocks.Length == oldBlocks.Length) {
          foreach (Area.AreaBlock newBlock in loadingBlocks) {
            if (Array.IndexOf(oldBlocks, newBlock) == -1) {
              Interlocked.Exchange(ref myLoadedBlock, Area.AreaBlock.Combine(loadingBlocks));
              break;
            }
          }
        } else {
          Interlocked.Exchange(ref myLoadedBlock, Area.AreaBlock.Combine(loadingBlocks));
        }
        oldBlocks = loadingBlocks;
      }
    } catch (Exception e) {
      // The failure is wrapped with the area tag when one was being loaded, and stored for Tick to
      // rethrow. The loop has ended, so no further blocks load.
      Interlocked.Exchange(ref myBlockLoadingThreadException, theArea != null ? new Exception(string.Format("エリア {0} を構築中に問題が発生しました。", theArea.Tag), e) : e);
    }
  }
  /// <summary>
  /// Works in tiles. For a 640x480 view (20x15 tiles) and the actor at (50, 40), the view is (40,
  /// 33, 20, 15), the loading area is inflated to (30, 26, 40, 29), and the dispose area to (10,
  /// 12, 80, 57). Blocks outside the dispose area are unloaded and blocks touching the loading area
  /// are loaded; blocks in between are left as they are and are not part of the combined block.
  /// </summary>
  private void LoadIt() {
    if (this.CurrentArea != null) {
      var viewBounds = RVIIManager.Global.GetViewBounds();
      viewBounds.Width /= 32;
      viewBounds.Height /= 32;
      viewBounds.X = myPrimaryActor.Bounds.Location.X - viewBounds.Width / 2;
      viewBounds.Y = myPrimaryActor.Bounds.Location.Y - viewBounds.Height / 2;

      System.Drawing.Rectangle loadingArea = viewBounds;
      loadingArea.Inflate(viewBounds.Width / 2, viewBounds.Height / 2);
      System.Drawing.Rectangle disposeArea = loadingArea;
      disposeArea.Inflate(disposeArea.Width / 2, disposeArea.Height / 2);

      List<Area.AreaBlock> loading = new List<Area.AreaBlock>(4);
      List<Area.AreaBlock> disposing = new List<Area.AreaBlock>(4);
      IList<Area.AreaBlock> allBlocks = CurrentArea.GetBlocks();
      // Entering a new area clears the geometry overrides and gives myCurrentBlock the new area
      // right away, so the next call takes the same-area branch. Every block of the new area is
      // queued for disposal and those near the actor for loading.
      if (this.CurrentArea == myCurrentBlock.Area) {
        for (int i = 0; i < allBlocks.Count; i++) {
          Area.AreaBlock block = allBlocks[i];
          if (!disposeArea.IntersectsWith(block.GeometryBounds)) {
            disposing.Add(block);
          } else if (loadingArea.IntersectsWith(block.GeometryBounds)) {
            loading.Add(block);
          }
        }
      } else {
        geo_overwrite.Clear();
        myCurrentBlock = new Area.AreaBlock(null, CurrentArea);
        for (int i = 0; i < allBlocks.Count; i++) {
          Area.AreaBlock block = allBlocks[i];
          disposing.Add(block);
          if (loadingArea.IntersectsWith(block.GeometryBounds)) {
            loading.Add(block);
          }
        }
      }
      // Nothing is queued when both lists are empty, so the worker is not woken for no work.
      if (loading.Count > 0 || disposing.Count > 0) {
        lock (myLoadingBlocks) {
          myLoadingBlocks.Enqueue(loading.ToArray());
          myLoadingBlocks.Enqueue(disposing.ToArray());
        }
        myLoadingSignal.Release();
      }
    }
  }

  public override void Tick(TimeSpan delta) {
    // Worker failures are rethrown here, on the main loop, wrapped in another exception.
    Exception e = Interlocked.Exchange(ref myBlockLoadingThreadException, null);
    if (e != null) {
      throw new Exception("エリア ブロックの読み込みスレッドで問題が発生しました。", e);
    }
    // Takes the newest combined block, if any. Collision tests and drawing use it from this point
    // on.
    var loaded = Interlocked.Exchange(ref myLoadedBlock, null);
    if (loaded != null) {
      myCurrentBlock = loaded;
    }

    // Overrides are reapplied every Tick so they also hold on a block that has just been swapped
    // in.
    for (int i = 0; i < geo_overwrite.Count; i++) {
      var rect = geo_overwrite[i];
      myCurrentBlock.SetThere(rect.X, rect.Y, rect.Width, rect.Height);
    }
    base.TickAllProcess(delta);
    base.Tick(delta);
  }
}
