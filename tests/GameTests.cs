using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

// The game's start and save slots (001_MortalRoar), the engine's commands (002_RVII) and the script
// windows (005_part), each run from a Boot module as the game runs it.
public class GameTests {
	static string[] Lines(string log, string part) { return log.Split('\n').Where(l => l.Contains(part)).Select(l => l.Trim()).ToArray(); }

	static string Png(int width, int height) {
		string path = Path.Combine(Path.GetTempPath(), "mr_" + Guid.NewGuid().ToString("N") + ".png");
		using(var b = new Bitmap(width, height)) { b.Save(path, ImageFormat.Png); }
		return path;
	}

	[Fact]
	public void BootShowsTheTitleUntilZ() {
		string boot = File.ReadAllText(Path.Combine(GameHost.DataFolder, "Script", "Boot.txt"));
		string log = GameHost.Play("Out(Window())\nKey(90, false)\nyield\nKey(90, true)\n" + boot + "\nKey(90, false)");
		Assert.Equal("MortalRoar 640x480", GameHost.Output[0]);
		string[] frames = log.Split(new[] { "frame: " }, StringSplitOptions.RemoveEmptyEntries);
		string title = frames.First(f => f.Contains("draw 640x480 1x1 src=all pos=(160,190) scale=(320,100) color=FF000080"));
		Assert.Contains("draw 640x480 640x480 src=(0,0,320,100) pos=(160,190)", title);
		Assert.Matches("draw 640x480 128x(16|32) src=all pos=", title);
		Assert.Equal("1 draws\ndraw BackBuffer 640x480 src=all pos=(0,0) scale=(1,1) color=FFFFFFFF", frames.Last().Trim().Replace("\r", ""));
	}

	[Fact]
	public void MainLogsItsTimesAndWhatWentWrong() {
		string folder = GameHost.MakeFolder("Out(1)\nClose()");
		string log = GameHost.Main(folder);
		Assert.Equal(2, log.Split('\n').Count(l => DateTime.TryParse(l.Trim(), out _)));
		File.WriteAllText(Path.Combine(folder, "Script", "Boot.txt"), "yield\nNoSuchCommand()");
		Assert.Contains("Script/Boot.txt(2): unknown command NoSuchCommand", GameHost.Main(folder));
		File.Delete(Path.Combine(folder, "RVII.ini"));
		log = GameHost.Main(folder);
		Assert.Contains("FileNotFoundException", log);
		Assert.Equal(2, log.Split('\n').Count(l => DateTime.TryParse(l.Trim(), out _)));
	}

	[Fact]
	public void SaveSlotsKeepEveryElementType() {
		string types = "{\"Texture\", \"Shader\", \"WaveBank\", \"Note\"}";
		string log = GameHost.Play(
			"types = " + types + "\ni = 1\nwhile i <= 4\n  LoadData(1, types[i], \"e\" + i + \".ini\")\n  SaveData(12, types[i], \"Sub/s\" + i + \".ini\")\n  i = i + 1\nend\n"
			+ "i = 1\nwhile i <= 4\n  Out(LoadData(12, types[i], \"Sub/s\" + i + \".ini\")[1].Path)\n  i = i + 1\nend\nOut(GetShaderParam(S_ONE, \"Count\"), N_ONE.Path)",
			"Data/Slot01/e1.ini", "[T_ONE]\nPath = \"t.png\"\n", "Data/Slot01/e2.ini", "[S_ONE]\nPath = \"s.fx\"\n",
			"Data/Slot01/e3.ini", "[W_ONE]\nPath = \"w.xwb\"\nIsStreaming = false\n", "Data/Slot01/e4.ini", "[N_ONE]\nPath = {1, \"two\"}\n",
			"s.fx", "int Count = 3;\n");
		Assert.Equal(new object[] { "t.png", "s.fx", "w.xwb" }, GameHost.Output.Take(3).ToArray());
		Assert.Equal(3, GameHost.Output[4]);
		Assert.Equal(new object[] { 1, "two" }, ((System.Collections.IList)GameHost.Output[5]).Cast<object>().ToArray());
		Assert.True(File.Exists(Path.Combine(Environment.CurrentDirectory, "Data", "Slot12", "Sub", "s4.ini")));
	}

	[Fact]
	public void TexturesLoadOnceAndUnload() {
		string log = GameHost.Play("LoadData(1, \"Texture\", \"t.ini\")\nOut(LoadTexture(T_TILES), LoadTexture(T_TILES))\nimg = CreateImage(T_TILES)\nOut(img.Width, img.Height, UnloadTexture(T_TILES), UnloadTexture(T_TILES))",
			"Data/Slot01/t.ini", "[T_TILES]\nPath = \"" + Png(96, 64).Replace("\\", "\\\\") + "\"\n");
		Assert.Equal(new object[] { true, false, 96, 64, true, false }, GameHost.Output.ToArray());
	}

	[Fact]
	public void ShaderParametersByType() {
		string fx = "// effect\nbool Enabled = true;\nint Count = 3;\nfloat Gain = 0.5;\nstring Label = \"glow\";\ntexture Tex;\ntechnique T {\n  pass P0 { }\n  pass P1 { }\n}\n";
		var e = Assert.Throws<Exception>(() => GameHost.Play("LoadData(1, \"Shader\", \"s.ini\")\nOut(GetShaderParam(S_GLOW, \"Enabled\"), GetShaderParam(S_GLOW, \"Count\"), GetShaderParam(S_GLOW, \"Gain\"), GetShaderParam(S_GLOW, \"Label\"))\n"
			+ "SetShaderParam(S_GLOW, \"Enabled\", false)\nSetShaderParam(S_GLOW, \"Count\", 7)\nSetShaderParam(S_GLOW, \"Gain\", 2)\nSetShaderParam(S_GLOW, \"Label\", \"dim\")\n"
			+ "Out(GetShaderParam(S_GLOW, \"Enabled\"), GetShaderParam(S_GLOW, \"Count\"), GetShaderParam(S_GLOW, \"Gain\"), GetShaderParam(S_GLOW, \"Label\"))\nGetShaderParam(S_GLOW, \"Tex\")",
			"Data/Slot01/s.ini", "[S_GLOW]\nPath = \"glow.fx\"\n", "glow.fx", fx));
		Assert.Contains("Script/Boot.txt(8): 取得できない種類のパラメータです。", e.Message);
		Assert.Equal(new object[] { true, 3, 0.5f, "glow", false, 7, 2.0f, "dim" }, GameHost.Output.ToArray());
	}
}
