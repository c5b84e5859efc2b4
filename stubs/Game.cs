// Stand-in for the game treceMMO.exe, which is not rebuilt here: it shows which version the launcher started.
using System;
using System.IO;
using System.Threading;

public static class Game {
	private static int Main() {
		string directory = AppDomain.CurrentDomain.BaseDirectory;
		Console.WriteLine(directory);
		Console.WriteLine(File.ReadAllLines(Path.Combine(directory, "treceMMO.pck"))[0]);
		// The launcher stays hidden while the game runs.
		Thread.Sleep(5000);
		return 0;
	}
}
