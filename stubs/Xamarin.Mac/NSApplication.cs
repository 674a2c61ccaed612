// Stand-in for macOS's frameworks (Xamarin.Mac's NSApplication), which these machines lack.
// Main does the host's part, as AppKit and the main storyboard would, then runs the main loop,
// driven by commands read from standard input (see README.md).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Foundation;
using WebKit;

namespace AppKit
{
	public class NSApplication : NSObject
	{
		const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		static Thread mainThread;
		static readonly BlockingCollection<Action> mainLoop = new BlockingCollection<Action>();
		static readonly BlockingCollection<string> inputLines = new BlockingCollection<string>();

		public static NSApplication SharedApplication { get; private set; }
		public NSApplicationDelegate Delegate { get; private set; }
		public bool IsHidden { get; private set; }
		readonly List<NSWindow> windows = new List<NSWindow>();
		NSViewController mainController;

		public static void Init()
		{
			mainThread = Thread.CurrentThread;
			SharedApplication = new NSApplication();
		}

		public static void Main(string[] args)
		{
			NSApplication app = SharedApplication;
			app.Delegate = (NSApplicationDelegate)Activator.CreateInstance(FindRegistered("AppDelegate"));
			FillOutlets(app.Delegate);
			app.mainController = (NSViewController)app.Show(FindRegistered("ViewController"));
			app.Delegate.DidFinishLaunching(new NSNotification());

			new Thread(ReadStandardInput) { IsBackground = true, Name = "standard input" }.Start();
			foreach (Action work in mainLoop.GetConsumingEnumerable())
				work();
		}

		/// <summary>
		/// Only sets the flag; AppKit hides all of the app's windows.
		/// </summary>
		public void Hide(NSObject sender) { IsHidden = true; }

		/// <summary>The next line of standard input, for a panel that asks for a path.</summary>
		public static string ReadInputLine() { return inputLines.Take(); }

		internal static void RunOnMainLoop(Action action, bool wait)
		{
			if (mainThread == null || Thread.CurrentThread == mainThread)
			{
				action();
				return;
			}
			if (!wait)
			{
				mainLoop.Add(action);
				return;
			}
			Exception error = null;
			using (var done = new ManualResetEventSlim())
			{
				mainLoop.Add(() =>
				{
					try { action(); }
					catch (Exception e) { error = e; }
					finally { done.Set(); }
				});
				done.Wait();
			}
			if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
		}

		static void ReadStandardInput()
		{
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				inputLines.Add(line);
				mainLoop.Add(() =>
				{
					if (inputLines.TryTake(out string command)) SharedApplication.RunCommand(command.Trim());
				});
			}
		}

		#region windows

		internal void ShowWindow(NSWindow window)
		{
			lock (windows)
			{
				windows.Remove(window);
				windows.Add(window);
			}
		}

		internal void CloseWindow(NSWindow window)
		{
			bool wasOpen;
			lock (windows) wasOpen = windows.Remove(window);
			if (wasOpen) window.ContentViewController?.ViewDidDisappear();
		}

		NSObject FrontObject
		{
			get
			{
				lock (windows)
				{
					NSWindow front = windows.LastOrDefault();
					return (NSObject)front?.ContentViewController ?? (NSObject)front?.ContentView ?? mainController;
				}
			}
		}

		/// <summary>
		/// The class registered under that name, in any assembly the program has loaded.
		/// </summary>
		static Type FindRegistered(string name)
		{
			return AppDomain.CurrentDomain.GetAssemblies().SelectMany(LoadableTypes)
				.FirstOrDefault(t => t.GetCustomAttribute<RegisterAttribute>()?.Name == name)
				?? throw new ArgumentException("No class is registered as " + name);
		}

		/// <summary>Opens a registered controller or view as the new front window, as a segue in the storyboard does.</summary>
		NSObject Show(Type type)
		{
			var created = (NSObject)Activator.CreateInstance(type, Members, null, new object[] { IntPtr.Zero }, null);
			FillOutlets(created);
			var window = new NSWindow();
			if (created is NSViewController controller)
			{
				window.ContentViewController = controller;
				controller.View.Window = window;
				ShowWindow(window);
				// ViewDidLoad runs after the window is shown here, whereas AppKit calls it when
				// the view loads, before it appears.
				controller.ViewDidLoad();
			}
			else
			{
				var view = (NSView)created;
				window.ContentView = view;
				view.Window = window;
				ShowWindow(window);
				view.AwakeFromNib();
			}
			return created;
		}

		/// <summary>Fills each [Outlet] property that is still null with a new object of its type, as loading the nib does.</summary>
		static void FillOutlets(NSObject owner)
		{
			foreach (PropertyInfo outlet in Outlets(owner))
			{
				if (outlet.GetValue(owner) != null) continue;
				object value = Activator.CreateInstance(outlet.PropertyType);
				// Every view outlet but a table gets a 400 by 200 frame, not the size set in a
				// storyboard.
				if (value is NSView view && !(value is NSTableView)) view.Frame = new CoreGraphics.CGRect(0, 0, 400, 200);
				outlet.SetValue(owner, value);
			}
		}

		static IEnumerable<Type> LoadableTypes(Assembly assembly)
		{
			try { return assembly.GetTypes(); }
			catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
		}

		static IEnumerable<PropertyInfo> Outlets(NSObject owner)
		{
			return owner.GetType().GetProperties(Members).Where(p => p.IsDefined(typeof(OutletAttribute)));
		}

		#endregion

		#region commands

		void RunCommand(string line)
		{
			if (line.Length == 0) return;
			string[] words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
			try
			{
				switch (words[0])
				{
					case "show":
						Show(FindRegistered(words[1]));
						break;
					case "close":
						lock (windows) if (windows.Count > 0) windows.Last().Close();
						break;
					case "set":
						Set(FindOutlet(words[1]), words.Length > 2 ? words[2] : "");
						break;
					case "select":
						var rows = (words.Length > 2 ? words[2] : "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse);
						((NSTableView)FindOutlet(words[1])).SelectRows(new NSIndexSet(rows), false);
						break;
					case "click":
						var menuItem = (NSMenuItem)FindOutlet(words[1]);
						(words.Length > 2 ? menuItem.Submenu.Items.First(i => i.Title == words[2]) : menuItem).PerformActivate();
						break;
					case "print":
						Print(FrontObject);
						break;
					case "quit":
						// Only Now quits; Later acts like Cancel, as there is no reply call to
						// finish a delayed quit, unlike AppKit.
						if (Delegate.ApplicationShouldTerminate(this) == NSApplicationTerminateReply.Now)
						{
							Delegate.WillTerminate(new NSNotification());
							Console.Out.Flush();
							Environment.Exit(0);
						}
						break;
					default:
						if (words[0].EndsWith(":")) SendAction(words[0]);
						else Console.WriteLine("Unknown command: " + line);
						break;
				}
			}
			catch (Exception e)
			{
				Console.WriteLine($"Command '{line}' failed: {e}");
			}
		}

		/// <summary>A click: the front window's controller or view, then the main controller, then the delegate; the first whose class has the action runs it.</summary>
		void SendAction(string selector)
		{
			foreach (NSObject target in new[] { FrontObject, mainController, Delegate })
			{
				MethodInfo method = target?.GetType().GetMethods(Members).FirstOrDefault(m => m.GetCustomAttribute<ActionAttribute>()?.Selector == selector);
				if (method == null) continue;
				// The sender passed is the target itself, whereas AppKit passes the control that
				// sent the action.
				method.Invoke(target, new object[] { target });
				return;
			}
			Console.WriteLine("No window answers " + selector);
		}

		object FindOutlet(string name)
		{
			foreach (NSObject owner in new[] { FrontObject, mainController })
			{
				PropertyInfo outlet = owner == null ? null : Outlets(owner).FirstOrDefault(p => p.Name == name);
				if (outlet != null) return outlet.GetValue(owner);
			}
			throw new ArgumentException("No outlet named " + name);
		}

		static void Set(object outlet, string value)
		{
			switch (outlet)
			{
				case NSPopUpButton popUp: popUp.SelectItem(int.Parse(value)); break;
				case NSButton button: button.State = value == "on" ? NSCellStateValue.On : NSCellStateValue.Off; break;
				case NSControl control: control.StringValue = value; break;
				case NSText text: text.String = value; break;
				case NSCell cell: cell.StringValue = value; break;
				default: throw new ArgumentException("Cannot set a " + outlet.GetType().Name);
			}
		}

		/// <summary>Prints the front window: each outlet with its value, each table's rows, a menu's items, a web view's HTML.</summary>
		static void Print(NSObject owner)
		{
			Console.WriteLine($"== {owner.GetType().Name} ==");
			foreach (PropertyInfo outlet in Outlets(owner))
			{
				object value = outlet.GetValue(owner);
				string hidden = value is NSView v && v.Hidden ? " (hidden)" : "";
				switch (value)
				{
					case NSTableView table:
						Console.WriteLine($"{outlet.Name}{hidden}: selected [{string.Join(",", table.SelectedRows)}]");
						Console.WriteLine("  | " + string.Join(" | ", table.AccessibilityColumns.Select(c => ((NSTableColumn)c).Title)));
						foreach (string[] row in table.DrawnRows()) Console.WriteLine("  | " + string.Join(" | ", row));
						break;
					case WKWebView web: Console.WriteLine($"{outlet.Name}{hidden}:\n{web.Html}"); break;
					case NSPopUpButton popUp: Console.WriteLine($"{outlet.Name}{hidden}: item {popUp.IndexOfSelectedItem}"); break;
					case NSButton button: Console.WriteLine($"{outlet.Name}{hidden}: {(button.State == NSCellStateValue.On ? "on" : "off")}{(button.Enabled ? "" : " (disabled)")}"); break;
					case NSControl control: Console.WriteLine($"{outlet.Name}{hidden}: {control.StringValue}"); break;
					case NSText text: Console.WriteLine($"{outlet.Name}{hidden}:\n{text.String}"); break;
					case NSCell cell: Console.WriteLine($"{outlet.Name}: {cell.StringValue}{(cell.Enabled ? "" : " (disabled)")}"); break;
					case NSProgressIndicator progress: Console.WriteLine($"{outlet.Name}{hidden}: {progress.DoubleValue}"); break;
					case NSMenuItem item:
						Console.WriteLine($"{outlet.Name}: {item.Title}{(item.Enabled ? "" : " (disabled)")}");
						foreach (NSMenuItem sub in item.Submenu?.Items ?? new NSMenuItem[0]) Console.WriteLine($"  - {sub.Title}{(sub.Enabled ? "" : " (disabled)")}");
						break;
					case NSView view: Console.WriteLine($"{outlet.Name}{hidden}"); break;
				}
			}
			Console.Out.Flush();
		}

		#endregion
	}
}
