/*
 * Starts the macOS app by initializing AppKit and handing control to its main loop.
 */
namespace RenderBoss
{
	static class MainClass
	{
		static void Main(string[] args)
		{
			AppKit.NSApplication.Init();
			AppKit.NSApplication.Main(args);
		}
	}
}
