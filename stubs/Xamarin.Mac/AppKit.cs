// Stand-in for macOS's frameworks (Xamarin.Mac's AppKit), which these machines lack.
// Controls hold their values and nothing is drawn; the host's part is in NSApplication.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using CoreGraphics;
using Foundation;

namespace AppKit
{
	public enum NSAlertStyle : ulong { Warning = 0, Informational = 1, Critical = 2 }
	public enum NSCellStateValue : long { Mixed = -1, Off = 0, On = 1 }
	public enum NSTextAlignment : ulong { Left = 0, Right = 1, Center = 2, Justified = 3, Natural = 4 }
	public enum NSModalResponse : long { Cancel = 0, OK = 1 }
	public enum NSApplicationTerminateReply : ulong { Cancel = 0, Now = 1, Later = 2 }

	public class NSApplicationDelegate : NSObject
	{
		public virtual void DidFinishLaunching(NSNotification notification) { }
		public virtual void WillTerminate(NSNotification notification) { }
		public virtual NSApplicationTerminateReply ApplicationShouldTerminate(NSApplication sender) { return NSApplicationTerminateReply.Now; }
	}

	public class NSColor : NSObject
	{
		public byte R, G, B, A;
		NSColor(int r, int g, int b, int a) { R = (byte)r; G = (byte)g; B = (byte)b; A = (byte)a; }
		public static NSColor FromRgba(int red, int green, int blue, int alpha) { return new NSColor(red, green, blue, alpha); }
		/// <summary>
		/// These system colours are fixed values here; in AppKit they follow the system appearance.
		/// </summary>
		public static NSColor TextBackground => new NSColor(255, 255, 255, 255);
		public static NSColor ControlBackground => new NSColor(255, 255, 255, 255);
		public static NSColor LabelColor => new NSColor(0, 0, 0, 255);
		public static NSColor Clear => new NSColor(0, 0, 0, 0);
		public static NSColor Orange => new NSColor(255, 128, 0, 255);
		public static NSColor SystemBlueColor => new NSColor(0, 122, 255, 255);
		public static NSColor SystemRedColor => new NSColor(255, 59, 48, 255);
		public override string ToString() { return $"#{R:X2}{G:X2}{B:X2}{A:X2}"; }
	}

	public class NSFont : NSObject
	{
		public nfloat PointSize { get; }
		public NSFont(nfloat size) { PointSize = size; }
		public NSFont GetFont(nfloat size) { return new NSFont(size); }
	}

	public class NSImage : NSObject
	{
	}

	public class NSView : NSObject
	{
		readonly List<NSView> subviews = new List<NSView>();
		public NSView() { }
		protected NSView(IntPtr handle) : base(handle) { }
		public NSView(CGRect frame) { Frame = frame; }

		public NSWindow Window { get; internal set; }
		public NSView Superview { get; private set; }
		public NSView[] Subviews => subviews.ToArray();
		public bool Hidden { get; set; }
		public string Identifier { get; set; }
		public CGRect Frame { get; set; }
		public CGRect Bounds => new CGRect(0, 0, Frame.Width, Frame.Height);

		public void AddSubview(NSView view)
		{
			view.RemoveFromSuperview();
			subviews.Add(view);
			view.Superview = this;
		}

		public void RemoveFromSuperview()
		{
			Superview?.subviews.Remove(this);
			Superview = null;
		}

		public void SetFrameSize(CGSize size) { Frame = new CGRect(Frame.Location, size); }
		public void SetFrameOrigin(CGPoint origin) { Frame = new CGRect(origin, Frame.Size); }
	}

	public class NSControl : NSView
	{
		public NSControl() { }
		public NSControl(CGRect frame) : base(frame) { }
		public virtual string StringValue { get; set; } = "";
		public int IntValue { get => int.TryParse(StringValue, out int i) ? i : 0; set => StringValue = value.ToString(); }
		public bool Enabled { get; set; } = true;
		public NSFont Font { get; set; } = new NSFont(13);
		public NSTextAlignment Alignment { get; set; }
	}

	public class NSTextField : NSControl
	{
		public NSTextField() { }
		public NSTextField(CGRect frame) : base(frame) { }
		public bool Bordered { get; set; }
		public bool Bezeled { get; set; }
		public bool Editable { get; set; }
		public bool Selectable { get; set; }
		public bool DrawsBackground { get; set; }
		public NSColor BackgroundColor { get; set; }
		public NSColor TextColor { get; set; } = NSColor.LabelColor;
	}

	public class NSButton : NSControl
	{
		public NSCellStateValue State { get; set; }
		public override string StringValue { get => State == NSCellStateValue.On ? "1" : "0"; set => State = value == "1" ? NSCellStateValue.On : NSCellStateValue.Off; }
	}

	public class NSPopUpButton : NSButton
	{
		readonly List<NSMenuItem> items = new List<NSMenuItem>();
		public nint IndexOfSelectedItem { get; private set; } = -1;

		/// <summary>The storyboard's items are not known here, so an item is made the first time its index is asked.</summary>
		public NSMenuItem ItemAtIndex(nint index)
		{
			while (items.Count <= (int)index) items.Add(new NSMenuItem("Item " + items.Count));
			return items[(int)index];
		}

		public void SelectItem(nint index) { ItemAtIndex(index); IndexOfSelectedItem = index; }
		public void SelectItem(NSMenuItem item) { IndexOfSelectedItem = items.IndexOf(item); }
		public override string StringValue { get => IndexOfSelectedItem.ToString(); set => SelectItem(int.Parse(value)); }
	}

	public class NSCell : NSObject
	{
		public bool Enabled { get; set; } = true;
		public string StringValue { get; set; } = "";
	}

	public class NSButtonCell : NSCell
	{
	}

	public class NSTextFieldCell : NSCell
	{
	}

	public class NSText : NSView
	{
		public string String { get; set; } = "";
		public string Value { get => String; set => String = value; }
	}

	public class NSTextView : NSText
	{
		public NSTextView() { TextContainer = new NSTextContainer(this); }
		public NSTextContainer TextContainer { get; }
		public CGPoint ScrolledTo { get; private set; }
		public void ScrollPoint(CGPoint point) { ScrolledTo = point; }
	}

	public class NSTextContainer : NSObject
	{
		public NSTextContainer(NSTextView view) { TextView = view; }
		public NSTextView TextView { get; }
	}

	public class NSScrollView : NSView { }
	public class NSBox : NSView { }
	public class NSStackView : NSView { }

	public class NSProgressIndicator : NSView
	{
		public double DoubleValue { get; set; }
	}

	public class NSTabViewItem : NSObject
	{
		public string Label { get; set; }
	}

	public class NSTabView : NSView
	{
		readonly List<NSTabViewItem> items = new List<NSTabViewItem>();
		public NSTabViewItem[] Items => items.ToArray();
		public nint SelectedIndex { get; private set; }
		public void Add(NSTabViewItem item) { if (!items.Contains(item)) items.Add(item); }
		public void Remove(NSTabViewItem item) { items.Remove(item); }
		public void SelectAt(nint index) { SelectedIndex = index; }
	}

	public class NSTableColumn : NSObject
	{
		public string Title { get; set; }
		public nfloat Width { get; set; }
	}

	public class NSTableViewDataSource : NSObject
	{
		public virtual nint GetRowCount(NSTableView tableView) { return 0; }
	}

	public class NSTableViewDelegate : NSObject
	{
		public virtual NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row) { return null; }
	}

	public class NSTableView : NSControl
	{
		readonly List<NSTableColumn> columns = new List<NSTableColumn>();
		public NSTableView() { Frame = new CGRect(0, 0, 800, 300); }
		public NSIndexSet SelectedRows { get; private set; } = new NSIndexSet(new int[0]);
		public nint ColumnCount => columns.Count;
		public NSObject[] AccessibilityColumns => columns.ToArray();
		public NSTableViewDataSource DataSource { get; set; }
		public NSTableViewDelegate Delegate { get; set; }
		public void AddColumn(NSTableColumn column) { columns.Add(column); }
		public void RemoveColumn(NSTableColumn column) { columns.Remove(column); }
		public void SelectRows(NSIndexSet indexes, bool byExtendingSelection) { SelectedRows = byExtendingSelection ? new NSIndexSet(SelectedRows.Concat(indexes).Select(i => (int)i)) : indexes; }

		/// <summary>No views are kept for reuse, so a new cell view is always made.</summary>
		public NSView MakeView(string identifier, NSObject owner) { return null; }

		/// <summary>Each row as AppKit would draw it, asked from the data source and the delegate.</summary>
		public List<string[]> DrawnRows()
		{
			var rows = new List<string[]>();
			long count = DataSource == null ? 0 : (long)DataSource.GetRowCount(this);
			for (long r = 0; r < count; r++)
				rows.Add(columns.Select(c => (Delegate?.GetViewForItem(this, c, (nint)r) as NSControl)?.StringValue ?? "").ToArray());
			return rows;
		}
	}

	public class NSMenu : NSObject
	{
		readonly List<NSMenuItem> items = new List<NSMenuItem>();
		public NSMenuItem[] Items => items.ToArray();
		public bool AutoEnablesItems { get; set; } = true;
		public void AddItem(NSMenuItem item) { items.Add(item); item.Menu = this; }
		public NSMenuItem ItemAt(nint index) { return index >= 0 && index < items.Count ? items[(int)index] : null; }
	}

	public class NSMenuItem : NSObject
	{
		NSMenu submenu;
		public NSMenuItem() { }
		public NSMenuItem(string title) { Title = title; }
		public event EventHandler Activated;
		public string Title { get; set; } = "";
		public bool Enabled { get; set; } = true;
		public bool Hidden { get; set; }
		public NSMenu Menu { get; internal set; }
		public NSMenuItem ParentItem { get; private set; }

		public NSMenu Submenu
		{
			get => submenu;
			set
			{
				submenu = value;
				if (value != null) foreach (NSMenuItem i in value.Items) i.ParentItem = this;
			}
		}

		/// <summary>A click on the item.</summary>
		public void PerformActivate() { Activated?.Invoke(this, EventArgs.Empty); }
	}

	public class NSWindow : NSObject
	{
		public NSViewController ContentViewController { get; internal set; }
		public NSView ContentView { get; internal set; }
		public bool IsMiniaturized { get; private set; }
		public void Close() { NSApplication.SharedApplication.CloseWindow(this); }
		public void Miniaturize(NSObject sender) { IsMiniaturized = true; }
		public void MakeKeyAndOrderFront(NSObject sender) { IsMiniaturized = false; NSApplication.SharedApplication.ShowWindow(this); }
	}

	public class NSWindowController : NSObject
	{
		public NSWindow Window { get; }
		public NSWindowController(NSWindow window) { Window = window ?? throw new ArgumentNullException(nameof(window)); }
		public void ShowWindow(NSObject sender) { Window.MakeKeyAndOrderFront(sender); }
	}

	public class NSViewController : NSObject
	{
		NSView view;
		public NSViewController() { }
		protected NSViewController(IntPtr handle) : base(handle) { }
		/// <summary>
		/// A blank view is made on first read, where AppKit loads the controller's view from its
		/// nib.
		/// </summary>
		public NSView View { get => view ?? (view = new NSView()); set => view = value; }
		public virtual NSObject RepresentedObject { get; set; }
		public virtual void ViewDidLoad() { }
		public virtual void ViewDidDisappear() { }
	}

	public class NSAlert : NSObject
	{
		readonly List<string> buttons = new List<string>();
		public string MessageText { get; set; }
		public string InformativeText { get; set; }
		public NSAlertStyle AlertStyle { get; set; }
		public bool ShowsSuppressionButton { get; set; }
		public NSButton SuppressionButton { get; } = new NSButton();

		/// <summary>
		/// The returned button is a new one not tied to the alert, unlike AppKit, which returns the
		/// alert's own button.
		/// </summary>
		public NSButton AddButton(string title) { buttons.Add(title); return new NSButton(); }

		/// <summary>Prints the alert and answers with its first button, as 1000.</summary>
		public nint RunModal()
		{
			Console.WriteLine($"[alert {AlertStyle}] {MessageText}: {InformativeText} [{string.Join("/", buttons)}]");
			return 1000;
		}
	}

	public class NSSavePanel : NSObject
	{
		public string Title { get; set; }
		public bool CanCreateDirectories { get; set; }
		public string NameFieldStringValue { get; set; }
		public string[] AllowedFileTypes { get; set; }
		public string Filename { get; private set; }

		/// <summary>Prints the panel's title and takes the chosen path from the next input line; an empty line cancels.</summary>
		public nint RunModal()
		{
			Console.WriteLine($"[{Title ?? GetType().Name}] {NameFieldStringValue} {(AllowedFileTypes == null ? "" : string.Join(",", AllowedFileTypes))}: enter a path, or an empty line to cancel");
			Filename = NSApplication.ReadInputLine();
			return string.IsNullOrEmpty(Filename) ? (nint)(long)NSModalResponse.Cancel : (nint)(long)NSModalResponse.OK;
		}
	}

	public class NSOpenPanel : NSSavePanel
	{
		public bool CanChooseDirectories { get; set; }
		public bool CanChooseFiles { get; set; } = true;
		public bool AllowsMultipleSelection { get; set; }
	}

	public class NSWorkspace : NSObject
	{
		public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace();
		/// <summary>
		/// Only prints the path and always returns true; AppKit opens the file in its default
		/// application and returns false when it cannot.
		/// </summary>
		public bool OpenFile(string path) { Console.WriteLine("[open] " + path); return true; }
		public void ActivateFileViewer(NSUrl[] urls) { Console.WriteLine("[reveal] " + string.Join(", ", urls.Select(u => u.ToString()))); }
	}
}
