/*
 * Each test hands GameHost a Boot script and a few data files, lets the game run them in a fresh
 * folder, and checks the values passed to Out, the frames or messages in the log, or the exception
 * the run ended with. Where a script is meant to fail, Assert.Throws wraps the whole run. The
 * message then carries Script/Boot.txt with the failing script line, and InnerException holds the
 * error behind it. Output is one shared list that each run clears first.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

// The game's start and save slots (001_MortalRoar), the engine's commands (002_RVII) and the script
// windows (005_part), each run from a Boot module as the game runs it.
public class GameTests {
	/// <summary>
	/// Gives the trimmed log lines that contain the text, used to count the label draws in one
	/// frame.
	/// </summary>
	static string[] Lines(string log, string part) { return log.Split('\n').Where(l => l.Contains(part)).Select(l => l.Trim()).ToArray(); }

	[Fact]
	public void BootShowsTheTitleUntilZ() {
		string boot = File.ReadAllText(Path.Combine(GameHost.DataFolder, "Script", "Boot.txt"));
		// Key 90 (Keys.Z) is released, a frame passes, and then it is pressed before the shipped
		// Boot script starts. Out(Window()) runs first, so Output[0] is the window's title and
		// client size.
		string log = GameHost.Play("Out(Window())\nKey(90, false)\nyield\nKey(90, true)\n" + boot + "\nKey(90, false)");
		Assert.Equal("MortalRoar 640x480", GameHost.Output[0]);
		string[] frames = GameHost.Frames(log);
		// The title frame is found by its stretched 1x1 fill. The same frame must draw a 320 by
		// 100 part of a full-size target at that point, and a text texture 128 wide.
		string title = frames.First(f => f.Contains("draw 640x480 1x1 src=all pos=(160,190) scale=(320,100) color=FF000080"));
		Assert.Contains("draw 640x480 640x480 src=(0,0,320,100) pos=(160,190)", title);
		Assert.Matches("draw 640x480 128x(16|32) src=all pos=", title);
		// Once Boot has ended, the last frame only draws one 640x480 source to the back buffer.
		Assert.Equal("1 draws\ndraw BackBuffer 640x480 src=all pos=(0,0) scale=(1,1) color=FFFFFFFF", frames.Last().Trim().Replace("\r", ""));
	}

	[Fact]
	public void MainLogsItsTimesAndWhatWentWrong() {
		string folder = GameHost.MakeFolder("Out(1)\nClose()");
		string log = GameHost.Main(folder);
		// Main writes two lines that parse as dates, and a script error is logged with its module
		// and script line.
		Assert.Equal(2, log.Split('\n').Count(l => DateTime.TryParse(l.Trim(), out _)));
		File.WriteAllText(Path.Combine(folder, "Script", "Boot.txt"), "yield\nNoSuchCommand()");
		Assert.Contains("Script/Boot.txt(2): unknown command NoSuchCommand", GameHost.Main(folder));
		// Without RVII.ini the run fails with FileNotFoundException, which is still logged along
		// with the two date lines.
		File.Delete(Path.Combine(folder, "RVII.ini"));
		log = GameHost.Main(folder);
		Assert.Contains("FileNotFoundException", log);
		Assert.Equal(2, log.Split('\n').Count(l => DateTime.TryParse(l.Trim(), out _)));
	}

	[Fact]
	public void SaveSlotsKeepEveryElementType() {
		// Elements stay filed for the whole process, so every test names its effect file s.fx.
		string types = "{\"Texture\", \"Shader\", \"WaveBank\", \"Note\", \"Hero\"}";
		// Five types are loaded from slot 1, changed, saved to slot 12 under Sub/, changed again
		// and loaded back from slot 12. The final reads must therefore show the saved values: the
		// list {1, "two"} and Y = 4.
		string log = GameHost.Play(
			"types = " + types + "\ni = 1\nwhile i <= 5\n  LoadData(1, types[i], \"e\" + i + \".ini\")\n  i = i + 1\nend\nN_ONE.Path = {1, \"two\"}\nH_SAVE.Y = 4\n"
			+ "i = 1\nwhile i <= 5\n  SaveData(12, types[i], \"Sub/s\" + i + \".ini\")\n  i = i + 1\nend\nN_ONE.Path = \"after\"\nH_SAVE.Y = 9\n"
			+ "i = 1\nwhile i <= 5\n  LoadData(12, types[i], \"Sub/s\" + i + \".ini\")\n  i = i + 1\nend\nOut(T_ONE.Path, S_ONE.Path, W_ONE.Path, GetShaderParam(S_ONE, \"Count\"), N_ONE.Path, H_SAVE.Y, H_SAVE.Visible)",
			"Data/Slot01/e1.ini", "[T_ONE]\nPath = \"t.png\"\n", "Data/Slot01/e2.ini", "[S_ONE]\nPath = \"s.fx\"\n",
			"Data/Slot01/e3.ini", "[W_ONE]\nPath = \"w.xwb\"\nIsStreaming = false\n", "Data/Slot01/e4.ini", "[N_ONE]\nPath = \"n\"\n", "Data/Slot01/e5.ini", "[H_SAVE]\nX = 3\nVisible = false\n",
			"s.fx", "int Count = 3;\n");
		// Count is read from s.fx as 3, and H_SAVE keeps Visible false from e5.ini through the
		// save and reload.
		Assert.Equal(new object[] { "t.png", "s.fx", "w.xwb", 3 }, GameHost.Output.Take(4).ToArray());
		Assert.Equal(new object[] { 1, "two" }, ((System.Collections.IList)GameHost.Output[4]).Cast<object>().ToArray());
		Assert.Equal(new object[] { 4, false }, GameHost.Output.Skip(5).ToArray());
		// Run leaves the current directory at the game folder, so this path finds the save. Slot
		// 12 gives the folder Slot12, as slot 1 gives Slot01.
		Assert.True(File.Exists(Path.Combine(Environment.CurrentDirectory, "Data", "Slot12", "Sub", "s5.ini")));
	}

	[Fact]
	public void TexturesLoadOnceAndUnload() {
		string log = GameHost.Play("LoadData(1, \"Texture\", \"t.ini\")\nOut(LoadTexture(T_TILES), LoadTexture(T_TILES))\nimg = CreateImage(T_TILES)\nOut(img.Width, img.Height, UnloadTexture(T_TILES), UnloadTexture(T_TILES))",
			"Data/Slot01/t.ini", "[T_TILES]\nPath = \"" + GameHost.Png("mr_", 96, 64) + "\"\n");
		// Load and unload give true only when they change the state, so each second call gives
		// false. The image takes the PNG's 96 by 64 size.
		Assert.Equal(new object[] { true, false, 96, 64, true, false }, GameHost.Output.ToArray());
	}

	[Fact]
	public void ShaderParametersByType() {
		string fx = "// effect\nbool Enabled = true;\nint Count = 3;\nfloat Gain = 0.5;\nstring Label = \"glow\";\ntexture Tex;\ntechnique T {\n  pass P0 { }\n  pass P1 { }\n}\n";
		var e = Assert.Throws<Exception>(() => GameHost.Play("LoadData(1, \"Shader\", \"s.ini\")\nOut(GetShaderParam(S_GLOW, \"Enabled\"), GetShaderParam(S_GLOW, \"Count\"), GetShaderParam(S_GLOW, \"Gain\"), GetShaderParam(S_GLOW, \"Label\"))\n"
			+ "SetShaderParam(S_GLOW, \"Enabled\", false)\nSetShaderParam(S_GLOW, \"Count\", 7)\nSetShaderParam(S_GLOW, \"Gain\", 2)\nSetShaderParam(S_GLOW, \"Label\", \"dim\")\n"
			+ "Out(GetShaderParam(S_GLOW, \"Enabled\"), GetShaderParam(S_GLOW, \"Count\"), GetShaderParam(S_GLOW, \"Gain\"), GetShaderParam(S_GLOW, \"Label\"))\nGetShaderParam(S_GLOW, \"Tex\")",
			"Data/Slot01/s.ini", "[S_GLOW]\nPath = \"s.fx\"\n", "s.fx", fx));
		// The eighth script line asks for Tex, a texture parameter that GetShaderParam cannot
		// give, so the run fails after both Outs. Gain set to the integer 2 reads back as the
		// float 2.0.
		Assert.Contains("Script/Boot.txt(8): 取得できない種類のパラメータです。", e.Message);
		Assert.Equal(new object[] { true, 3, 0.5f, "glow", false, 7, 2.0f, "dim" }, GameHost.Output.ToArray());
	}

	[Fact]
	public void SoundVolumesBanksAndCues() {
		var e = Assert.Throws<Exception>(() => GameHost.Play("SetVolume(\"Music\", 50)\nLoadData(1, \"WaveBank\", \"w.ini\")\n"
			+ "Out(LoadWaveBank(W_MEM), LoadWaveBank(W_MEM), LoadWaveBank(W_STREAM), UnloadWaveBank(W_MEM), UnloadWaveBank(W_MEM))\n"
			+ "cue = PlayAudio(\"Title\")\nOut(cue.Name, cue.IsPlaying)\ncue.Pause\nOut(cue.IsPaused)\ncue.Resume\nOut(cue.IsPlaying)\n"
			+ "cue.SetVariable(1, 0.25)\nOut(cue.GetVariable(1))\ncue.Stop(0)\nOut(cue.IsStopped)\nSetVolume(\"Nope\", 10)",
			"Data/Slot01/w.ini", "[W_MEM]\nPath = \"mem.xwb\"\nIsStreaming = false\n[W_STREAM]\nPath = \"stream.xwb\"\nIsStreaming = true\nOffset = 0\nPacket = 64\n",
			"mem.xwb", "wave", "stream.xwb", "wave"));
		// Each second load or unload of W_MEM gives false. The Title cue goes Playing, Paused,
		// Playing, then Stopped, and keeps the variable set on it.
		Assert.Equal(new object[] { true, false, true, true, false, "Title", true, true, true, 0.25f, true }, GameHost.Output.ToArray());
		Assert.Contains("Script/Boot.txt(14)", e.Message);
		// SetVolume("Nope", 10) fails because GetCategory gives -1 for an unknown name and
		// SetVolume throws ArgumentOutOfRangeException. "Music" and "Title" must be listed in the
		// Sound files that MakeFolder copies.
		Assert.IsType<ArgumentOutOfRangeException>(e.InnerException);
	}

	[Fact]
	public void KeysReachTheInputStateThroughTheButtonMap() {
		GameHost.Play("Key(90, false)\nyield\nKey(90, true)\nyield\nOut(GetInputState(), GetPreviousInputState())\nyield\nOut(GetInputState(), GetPreviousInputState())\n"
			+ "Key(90, false)\nyield\nOut(GetInputState(), GetPreviousInputState())\n"
			+ "MapButtonToInput(1, 8)\nMapKeyToButton(81, 1)\nKey(81, true)\nyield\nOut(GetInputState())\nKey(81, false)\nMapButtonToInput(4, 8)\nMapKeyToButton(90, 1)\nyield\n"
			+ "SetInputInterval(5, 4, 3)\nKey(90, true)\nyield\nn = 1\nedges = \"\"\nwhile n <= 10\n  if TestBit(GetInputState(), 16) and not TestBit(GetPreviousInputState(), 16)\n    edges = edges + \" \" + n\n  end\n"
			+ "  n = n + 1\n  yield\nend\nOut(edges)\nKey(90, false)\nSetInputInterval(5, 0, 0)");
		// Z reads 16: pressed it gives 16 after 0, held it gives 16 and 16, released it gives 0
		// and 16. Q (81), mapped to button 1 with button 1 on input 8, gives 144. With the repeat
		// interval set and Z held, press edges fall on frames 1, 4, 6, 8 and 10: a longer first
		// wait, then every second frame.
		Assert.Equal(new object[] { 16, 0, 16, 16, 0, 16, 144, " 1 4 6 8 10" }, GameHost.Output.ToArray());
	}

	[Fact]
	public void ScreenSizeAndNoFullScreen() {
		var e = Assert.Throws<Exception>(() => GameHost.Play("s = GetScreenSize()\nOut(s.X, s.Y)\nToggleFullScreen()"));
		Assert.Equal(new object[] { 640, 480 }, GameHost.Output.ToArray());
		// The screen reports 640 by 480, and ToggleFullScreen fails with NotSupportedException as
		// the inner exception.
		Assert.IsType<NotSupportedException>(e.InnerException);
	}

	[Fact]
	public void ScriptWindowsDrawThroughVisual() {
		string log = GameHost.Play("LoadData(1, \"Texture\", \"t.ini\")\nLoadTexture(T_IMG)\nfull = CreatePanel()\nOut(full.Width, full.Height, full.ClientWidth)\n"
			+ "p = CreatePanel(10, 20, 200, 100)\np.AddBackColor(0, 0, 200, 100, -16776961)\np.AddForeColor(0, 90, 200, 10, 2147483647)\n"
			+ "fill = CreateFill(5, 5, 50, 20, -65536)\nlab = CreateLabel(3, 4, F_MAIN, -1, \"Hi\")\nbox = CreateLabel(0, 0, 100, 30, 1, 2, F_MAIN, -256, \"Box\")\n"
			+ "p.Add(fill)\np.Add(lab)\np.Add(box)\nOut(box.LineAlignment, box.Alignment, lab.Text, lab.Font == F_MAIN)\nbox.Alignment = 0\nlab.Text = \"Ho\"\nlab.Font = F_MAIN\n"
			+ "img = CreateImage(T_IMG, 30, 40)\nimg2 = CreateImage(T_IMG, 0, 0, 64, 64)\nimg3 = CreateImage(T_IMG, 1, 2, 32, 0, 16, 16)\nimg4 = CreateImage(T_IMG, 0, 0, 32, 32, 0, 0, 16, 16)\n"
			+ "Out(img.X, img.Y, img.Width, img3.Width, img3.SrcX, img4.SrcWidth)\nimg3.SrcX = 48\np.Add(img3)\nc = p.Children\nOut(c[1] == fill, c[4] == img3)\n"
			+ "p.Remove(fill)\nfull.Add(fill)\nOut(p.Children[1] == lab, fill.Parent == full)\np.X = 15\np.Color = -2130706433\np.SetClientBounds(0, 0, 150, 80)\n"
			+ "Out(p.X, p.ClientWidth, p.Color, lab.Text)\nwrap = CreatePanel(img2)\nOut(wrap.Width, img2.Parent == wrap)\nimg2.Visible = false\nwrap2 = CreatePanel(CreateFill(8, 6, 20, 10, -16711936))\nyield\np.Dispose()\nyield\nOut(p.Children)",
			"Data/Slot01/t.ini", "[T_IMG]\nPath = \"" + GameHost.Png("mr_", 96, 64) + "\"\n");
		// Children count from 1, so c[4] is the fourth child added. After fill is removed, lab
		// moves to the front, and adding fill to full makes full its parent. CreatePanel(img2)
		// takes the image's width of 64.
		Assert.Equal(new object[] { 640, 480, 640, 1, 2, "Hi", true, 30, 40, 96, 16, 32, 16, true, true, true, true, 15, 150, -2130706433, "Ho", 64, true }, GameHost.Output.Take(23).ToArray());
		Assert.Empty((System.Collections.IList)GameHost.Output[23]);
		string frame = GameHost.Frames(log).First(f => f.Contains("800000FF"));
		Assert.Contains("draw 640x480 1x1 src=all pos=(5,5) scale=(50,20) color=FFFF0000", frame);
		Assert.Contains("draw 640x480 640x480 src=(0,0,640,480) pos=(0,0) scale=(1,1) color=FFFFFFFF", frame);
		// Colors are ARGB. The back color -16776961 is FF0000FF, drawn as 800000FF because the
		// panel's Color, -2130706433 or 80FFFFFF, scales alpha. The fore color 7FFFFFFF comes out
		// as 3FFFFFFF (0x7F times 0x80 over 0xFF gives 63), at (15, 110), its (0, 90) offset from
		// the panel at (15, 20).
		Assert.Contains("draw 640x480 1x1 src=all pos=(15,20) scale=(200,100) color=800000FF", frame);
		Assert.Matches(@"draw 640x480 mr_\w+\.png src=\(48,0,64,16\) pos=\(1,2\) scale=\(1,1\) color=FFFFFFFF", frame);
		Assert.Equal(2, Lines(frame, "draw 640x480 32x").Length + Lines(frame, "draw 640x480 64x").Length);
		Assert.Contains("draw 640x480 640x480 src=(0,0,150,80) pos=(15,20) scale=(1,1) color=80FFFFFF", frame);
		Assert.Contains("draw 640x480 1x1 src=all pos=(15,110) scale=(200,10) color=3FFFFFFF", frame);
		// img2 is hidden, so wrap's 64 by 64 target is drawn without the image after it. wrap2
		// draws its fill at (0, 0) in its own 20 by 10 target, then draws that target at the
		// fill's (8, 6).
		Assert.Contains("draw 640x480 640x480 src=(0,0,64,64) pos=(0,0) scale=(1,1) color=FFFFFFFF", frame);
		Assert.DoesNotContain("src=(0,0,64,64) pos=(0,0) scale=(1,1) color=FFFFFFFF\ndraw 640x480 mr_", frame);
		Assert.Contains("draw 640x480 1x1 src=all pos=(0,0) scale=(20,10) color=FF00FF00\ndraw 640x480 640x480 src=(0,0,20,10) pos=(8,6)", frame);
	}
}
