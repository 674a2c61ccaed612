using System;
using System.IO;
using System.Threading;

namespace RenderBoss.TestHarness
{
	/// <summary>
	/// Starts Render Boss as its MainClass does, and adds one command to its standard input,
	/// "checkWorkFolderForNextRender": it calls the code that runs once the licence gate has let Auto-Start
	/// on, so that tests and tries can render behind the gate.
	/// </summary>
	static class Program
	{
		static void Main(string[] args)
		{
			Console.SetIn(new HarnessInput(Console.In));
			// Loads the program, whose registered classes the host looks for.
			typeof(AppDelegate).Assembly.GetTypes();
			AppKit.NSApplication.Init();
			AppKit.NSApplication.Main(args);
		}
	}

	class HarnessInput : TextReader
	{
		readonly TextReader input;

		public HarnessInput(TextReader input)
		{
			this.input = input;
		}

		public override string ReadLine()
		{
			string line;
			while ((line = input.ReadLine()) == "checkWorkFolderForNextRender")
				new Thread(() => RenderBoss.Jobs.checkWorkFolderForNextRender(true)).Start();
			return line;
		}
	}
}
