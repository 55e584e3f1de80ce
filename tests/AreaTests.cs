/*
 * Each test writes one small world and a script for A_TOWN, runs it through Play, and then checks
 * the values passed to Out, the frames the renderer wrote to Trace, or which of the area's blocks
 * are loaded afterwards. Engine.txt reports two values before Town.txt runs: its argument 5, and
 * whether a second BeginAreaProcess gives the same process. That is why most tests skip two
 * outputs. Block B1 holds a 10 by 10 floor plus a few extra cells, and B2 holds a single cell at
 * (100, 100), far enough away that moving the hero there changes which blocks the loader keeps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using GustFront;
using StdAreaEngine;
using Xunit;

// The area engine (003_StdAreaEngine): Boot loads the data, starts the area engine, whose module
// starts the area process that runs the test's script.
public class AreaTests {
	/// <summary>Runs the script as the area process of A_TOWN; Close() ends the game.</summary>
	static string Play(string town, bool vehicle = true) {
		// Each line is x, y, height, material, the same order as the extra cells appended below.
		// These 100 lines cover (0, 0) to (9, 9) at height 0 with material 1.
		var floor = new List<string>();
		for(int x = 0; x < 10; x++) { for(int y = 0; y < 10; y++) { floor.Add(x + ", " + y + ", 0, 1"); } }
		return GameHost.Play(
			"LoadData(1, \"Texture\", \"Texture.ini\")\nLoadTexture(T_AREA)\nLoadTexture(T_HERO)\nLoadData(1, \"ActorMaterial\", \"Material.ini\")\n"
			+ "LoadData(1, \"Area\", \"Area.ini\")\nLoadData(1, \"Hero\", \"Hero.ini\")\n" + (vehicle ? "LoadData(1, \"Vehicle\", \"Vehicle.ini\")\n" : "") + "LoadData(1, \"Shader\", \"Shader.ini\")\n"
			+ "BeginAreaEngine(\"Script/Engine.txt\", 5)\nwhile true\n  yield\nend",
			"Script/Engine.txt", "Out(arg1)\np = BeginAreaProcess(A_TOWN, \"Script/Town.txt\", 7)\nOut(p == BeginAreaProcess(A_TOWN, \"Script/None.txt\"))",
			"Script/Town.txt", town,
			"Data/Slot01/Texture.ini", "[T_AREA]\nPath = \"" + GameHost.Png("tiles", 128, 64) + "\"\n[T_HERO]\nPath = \"" + GameHost.Png("hero", 64, 32) + "\"\n",
			"Data/Slot01/Material.ini", "[M_HERO]\nTexture = \"T_HERO\"\nStand = {0, 0, 0, 1, 1}\nWalk = {0, 0, 0, -2, 1}\n[M_WIDE]\nTexture = \"T_HERO\"\nStand = {0, 0, 0, 1, 1, 1, 0, 0, 2, 1}\n",
			"Data/Slot01/Area.ini", "[A_TOWN]\nTexture = \"T_AREA\"\nMag = false\nMaterials = {1, 0, 1, 2, 1, 2, 3, 0, 3, -5, 0, 4}\nBlocks = {\"B1\", 0, 0, 10, 10, \"B2\", 100, 100, 10, 10}\n"
				+ "[A_BAD]\nTexture = \"T_AREA\"\nMaterials = {1, 0, 1}\nBlocks = {\"B3\", 0, 0, 10, 10}\n",
			"Data/Slot01/Hero.ini", "[H_ONE]\nArea = \"A_TOWN\"\nX = 2\nY = 2\nMaterial = \"M_HERO\"\nMotion = \"Stand\"\n[H_TWO]\nArea = \"A_BAD\"\nVisible = false\n",
			"Data/Slot01/Vehicle.ini", "[V_SHIP]\nArea = \"A_TOWN\"\nX = 8\nY = 8\nMaterial = \"M_WIDE\"\nMotion = \"Stand\"\nHover = true\n",
			"Data/Slot01/Shader.ini", "[S_FX]\nPath = \"s.fx\"\n", "s.fx", "technique T { pass P0 { } }\n",
			"Area/A_TOWN/Block/B1.ini", string.Join("\n", floor) + "\n5, 5, 5, 2\n3, 3, 5, 1\n7, 2, 0, 4\n",
			"Area/A_TOWN/Block/B2.ini", "100, 100, 0, 3\n");
	}

	/// <summary>
	/// Ready yields until GetGroundMaterial stops reporting 0, which it does where no loaded cell
	/// lies under the hero. Without this wait, collision and drawing checks would run before the
	/// hero's block has loaded.
	/// </summary>
	const string Ready = "SetPrimaryActor(H_ONE)\nwhile GetGroundMaterial() == 0\n  yield\nend\n";

	[Fact]
	public void AreaScriptsKeepActorsZonesAndData() {
		Play("Out(arg1, GetAreaObject() == A_TOWN)\na = AddActor(\"NPC\", 3, 4, 0)\nb = AddActor(\"BOX\", 4, 4, 0, M_HERO, \"Stand\")\n"
			+ "Out(GetActor(\"npc\") == a, GetActors()[2] == b, GetAreaObject(\"NPC\") == a, GetAreaObject(\"H_ONE\") == H_ONE, GetAreaObject(\"V_SHIP\") == V_SHIP)\n"
			+ "Out(RemoveActor(\"BOX\"), RemoveActor(\"BOX\"), GetActor(\"BOX\"))\nz1 = AddZone(\"Z1\", 2, 2, 0)\nz2 = AddZone(\"Z2\", 0, 0, 0, 9, 1, 10)\n"
			+ "Out(GetZone(\"Z2\") == z2, z2.Width, z2.Height, z2.Depth, IsInZone(z1, 2, 2, 0), IsInZone(z1, 3, 2, 0), GetZones(5, 1, 5)[1] == z2, GetAreaObject(\"Z1\") == z1)\n"
			+ "Out(GetActorData(a, \"X\"), TryGetActorData(a, \"Nope\", v), TryGetActorData(a, \"Y\", v), v)\nOut(SetActorData(a, \"Mood\", \"happy\"), GetActorData(a, \"Mood\"))\n"
			+ "SetPrimaryActor(H_ONE)\nH_ONE.X = 3\nOut(GetEnteredBoundsList())\nH_ONE.Y = 4\nOut(GetEnteredBoundsList())\nH_ONE.Y = 2\nH_ONE.X = 2\nOut(GetEnteredBoundsList())\nClose()");
		// In order: the engine's 5 and true, Town's 7 and the area check, then five lookups, where
		// the lower-case "npc" finding "NPC" shows that names ignore case. RemoveActor gives true,
		// then false, then null. Z2, made from 9, 1, 10, reports 10, 2 and 15. The actor data
		// reads give X = 3, false for the missing key and Y found as 4 through v. SetActorData
		// gives null before "happy".
		Assert.Equal(new object[] { 5, true, 7, true, true, true, true, true, true, true, false, null, true, 10, 2, 15, true, false, true, true, 3, false, true, 4, null, "happy" },
			GameHost.Output.Take(26).ToArray());
		// Each GetEnteredBoundsList result is made into an array: nothing at (3, 2), the NPC on
		// reaching its cell (3, 4), and zone Z1 back at (2, 2).
		Assert.Equal(new[] { new object[0], new object[] { "NPC" }, new object[] { "Z1" } }, GameHost.Output.Skip(26).Select(l => ((System.Collections.IList)l).Cast<object>().ToArray()));
	}

	[Fact]
	public void MovementTestsGroundWallsStepsAndActors() {
		Play(Ready + "Out(GetPrimaryActor() == H_ONE, GetGroundMaterial())\nr = TestCollision(H_ONE, 3, 2)\nOut(r[1], r[2], r[3])\nOut(TestCollision(H_ONE, 5, 5)[1], TestCollision(H_ONE, 20, 20)[1])\n"
			+ "r = TestCollision(H_ONE, 3, 3)\nOut(r[1], r[3])\nH_ONE.Z = 5\nr = TestCollision(H_ONE, 2, 3)\nOut(r[1], r[3])\nH_ONE.Z = 0\n"
			+ "npc = AddActor(\"NPC\", 2, 3, 0, M_HERO, \"Stand\")\nr = TestCollision(H_ONE, 2, 3)\nOut(r[1], r[2] == npc, GetAroundActors(H_ONE)[1] == npc)\n"
			+ "cart = AddActor(\"CART\", 0, 1, 0, M_WIDE, \"Stand\")\nOut(TestCollision(cart, 1, 1)[1], TestCollision(cart, 4, 5)[1], TestCollision(V_SHIP, 4, 5)[1])\n"
			+ "ChangeGeometry(6, 6, 5, 2)\nyield\nOut(TestCollision(H_ONE, 6, 6)[1])\nAnimateArea(2, 2, 0)\nr = TestCollision(H_ONE, 6, 6)\nOut(r[1], r[3])\nAnimateArea(2, 2, 1)\n"
			+ "H_ONE.X = 100\nH_ONE.Y = 100\nwhile GetGroundMaterial() != 3\n  yield\nend\nOut(GetGroundMaterial())\nClose()");
		// The hero stands on material 1 and (3, 2) is free at height 0. (5, 5) and (20, 20) block.
		// (3, 3) is free at height 5, and from Z = 5, (2, 3) is free at height 0. The NPC blocks
		// (2, 3). The wide cart blocks at (4, 5) where the hovering V_SHIP does not. The changed
		// cell at (6, 6) blocks until AnimateArea(2, 2, 0), and then it is free at height 5.
		Assert.Equal(new object[] { true, 1, false, null, 0, true, true, false, 5, false, 0, true, true, true, false, true, false, true, false, 5, 3 }, GameHost.Output.Skip(2).ToArray());
		// With the hero at (100, 100), the first block has been unloaded and the second loaded,
		// the reverse of the ring test at (30, 5).
		var blocks = ((Area)Element.GetElement("A_TOWN")).GetBlocks();
		Assert.False(blocks[0].IsLoaded);
		Assert.True(blocks[1].IsLoaded);
	}

	[Fact]
	public void ABlockThatFailsToLoadEndsTheGame() {
		// H_TWO starts in A_BAD, whose block B3 has no file written, so loading it fails on the
		// loader thread and ends the run. The chain is checked from the loader's message through
		// the area's and the block's down to the IOException.
		var e = Assert.Throws<Exception>(() => Play("SetPrimaryActor(H_TWO)\nwhile true\n  yield\nend"));
		Assert.Equal("エリア ブロックの読み込みスレッドで問題が発生しました。", e.Message);
		Assert.Equal("エリア A_BAD を構築中に問題が発生しました。", e.InnerException.Message);
		Assert.Equal("ブロック B3 の読み込みに失敗しました。", e.InnerException.InnerException.Message);
		Assert.IsAssignableFrom<IOException>(e.InnerException.InnerException.InnerException);
	}

	/// <summary>
	/// Gives the first frame line whose texture name contains the text and that draws at exactly
	/// that pixel, or null. Textures are logged by their PNG file name, so "tiles" and "hero" tell
	/// the two sheets apart.
	/// </summary>
	static string Draw(string frame, string texture, int x, int y) {
		return frame.Split('\n').FirstOrDefault(l => l.Contains(" " + texture) && l.Contains(string.Format("pos=({0},{1})", x, y)));
	}

	[Fact]
	public void ViewDrawsTilesAndActorsInOrder() {
		string log = Play(Ready + "Out(GetViewCenter().X, GetViewCenter().Y)\nyield\nSetViewCenter(100, 50)\nOut(GetViewCenter().X, GetViewCenter().Y)\nyield\nShiftView(10, 0)\nyield\n"
			+ "LinkView()\nyield\nShiftView(0, 0)\nChangeVisibility(0, 0)\nyield\nChangeVisibility(0, 0, 4, 4)\nyield\nChangeVisibility(0, 0, 0, 1, 1, 0)\nyield\n"
			+ "ChangeVisibility()\nChangeBGTex(3)\nfx = AddAreaEffect(\"S_FX\")\nyield\nChangeBGTex()\nRemoveAreaEffect(fx)\nA_TOWN.Mag = true\nH_ONE.Motion = \"Walk\"\nyield\nClose()");
		Assert.Equal(new object[] { 80, 80, 100, 50 }, GameHost.Output.Skip(2).ToArray());
		// Only frames that draw tiles are kept, and the test expects nine, as many as the yields
		// after Ready.
		string[] f = GameHost.Frames(log).Where(x => x.Contains("tiles")).ToArray();
		Assert.Equal(9, f.Length);
		Assert.StartsWith("106 draws", f[0]);
		string floor = Draw(f[0], "tiles", 304, 224), hero = Draw(f[0], "hero", 304, 224);
		Assert.Contains("src=(0,0,32,32) pos=(304,224) scale=(1,1)", floor);
		Assert.True(f[0].IndexOf(floor) < f[0].IndexOf(hero));
		Assert.True(f[0].IndexOf(hero) < f[0].IndexOf(Draw(f[0], "tiles", 336, 240)));
		Assert.Contains("src=(32,0,64,32) pos=(400,304) scale=(1,1)", Draw(f[0], "tiles", 400, 304));
		Assert.Contains("src=(0,32,32,64) pos=(496,224) scale=(-1,1)", Draw(f[0], "tiles", 496, 224));
		Assert.NotNull(Draw(f[1], "tiles", 220, 190));
		Assert.NotNull(Draw(f[2], "tiles", 210, 190));
		Assert.NotNull(Draw(f[3], "tiles", 230, 160));
		// ChangeVisibility narrows the drawing: (0, 0) lowers the first frame's 106 draws to 104,
		// (0, 0, 4, 4) to 27, and the six-argument form to 5.
		Assert.StartsWith("104 draws", f[4]);
		Assert.StartsWith("27 draws", f[5]);
		Assert.StartsWith("5 draws", f[6]);
		// The eighth frame, with ChangeBGTex(3) and S_FX on, takes tiles from source x 64 and
		// draws the whole 640x480 target at (0, 0) once more. After both are removed, the ninth
		// frame has no such draw.
		Assert.Contains("src=(64,0,96,32)", f[7]);
		Assert.Contains("draw 640x480 640x480 src=all pos=(0,0) scale=(1,1) color=FFFFFFFF", f[7]);
		Assert.DoesNotContain("reads its own target", log);
		Assert.DoesNotContain("draw 640x480 640x480 src=all", f[8]);
		Assert.Contains("src=(0,0,32,32) pos=(160,80) scale=(2,2)", Draw(f[8], "tiles", 160, 80));
		Assert.Contains("src=(32,0,64,32) pos=(352,208) scale=(-2,2)", Draw(f[8], "hero", 352, 208));
	}

	[Fact]
	public void AnAreaGameWithoutVehiclesDrawsItsHeroAndTestsCollision() {
		// Forgets the Vehicles that earlier tests loaded, as a new process has none.
		((System.Collections.IDictionary)typeof(Element).GetField("theTypes", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))["Vehicle"] = new List<Element>();
		string log = Play(Ready + "yield\nOut(TestCollision(H_ONE, 3, 2)[1])\nClose()", false);
		Assert.Equal(false, GameHost.Output[2]);
		Assert.Contains(GameHost.Frames(log), f => Draw(f, "hero", 304, 224) != null);
	}

	[Fact]
	public void TheLoaderKeepsBlocksBetweenItsRings() {
		// (30, 5) is off both blocks, so the loop waits for material 0. There the first block is
		// still loaded and the second is not, while at (100, 100) the first block is dropped.
		Play(Ready + "H_ONE.X = 30\nH_ONE.Y = 5\nwhile GetGroundMaterial() != 0\n  yield\nend\nClose()");
		var blocks = ((Area)Element.GetElement("A_TOWN")).GetBlocks();
		Assert.True(blocks[0].IsLoaded);
		Assert.False(blocks[1].IsLoaded);
	}

	[Fact]
	public void SpansAndBoxesIntersectOnlyWhenTheyOverlap() {
		// Read as start and length, (0, 3) covers 0 to 2 and (3, 2) covers 3 to 4, so they only
		// touch. (0, 4) reaches 3 and overlaps.
		Assert.False(new Vector(0, 3).IntersectsWith(new Vector(3, 2)));
		Assert.True(new Vector(3, 2).IntersectsWith(new Vector(0, 4)));
		var cell = new Cuboid(new Vector(2, 1), new Vector(2, 1), new Vector(0, 5));
		Assert.True(cell.IntersectsWith(new Cuboid(new Vector(0, 3), new Vector(2, 1), new Vector(4, 2))));
		Assert.False(cell.IntersectsWith(new Cuboid(new Vector(0, 3), new Vector(2, 1), new Vector(5, 2))));
		Assert.Equal(new Point(2, 2), cell.Location);
	}

	[Fact]
	public void GeometryIsOrderedByHeightRowColumnThenKind() {
		var order = (Comparison<GeometryData>)Delegate.CreateDelegate(typeof(Comparison<GeometryData>), typeof(AreaEngine).GetMethod("GeometryOrdering", BindingFlags.NonPublic | BindingFlags.Static));
		var first = new Actor("first", Cuboid.Zero) { OrderInClass = 1 };
		var second = new Actor("second", Cuboid.Zero) { OrderInClass = 2 };
		Func<IRenderable, int, int, int, GeometryData> at = (r, x, y, z) => new GeometryData(r) { X = x, Y = y, Z = z };
		var items = new List<GeometryData> {
			at(new Hero("h"), 0, 0, 0), at(first, 0, 0, 0), at(second, 0, 0, 0), at(new Vehicle("v"), 0, 0, 0), at(new Area("a"), 0, 0, 0),
			at(new Area("z"), 0, 0, 5), at(new Area("y"), 0, 32, 0), at(new Area("x"), 32, 0, 0),
		};
		items.Sort(order);
		// Z decides first, then y, then x, so "z" at height 5 comes last and "x" comes before "y".
		// At one point, the Area comes first, then the Vehicle, then actors by higher
		// OrderInClass, and the Hero last.
		Assert.Equal(new[] { "a", "v", "second", "first", "h", "x", "y", "z" }, items.Select(g => ((Element)g.R).Tag));
	}
}
