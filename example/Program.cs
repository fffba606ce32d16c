// The start: does the engine's host part. It builds the scene, then reads one command a line
// from standard input, runs a frame after each and prints the screen.
using System;

public static class Program {
	public static void Main (string[] args)
	{
		var scene = new Scene (Array.IndexOf (args, "--debug") >= 0);
		scene.Print ();
		string command;
		while ((command = Console.ReadLine ()) != null) {
			Console.WriteLine ("> " + command);
			try {
				scene.Run (command);
			} catch (Exception e) {
				Console.WriteLine (e.Message);
			}
			scene.Print ();
		}
	}
}
