// Stand-in for macOS's frameworks (Xamarin.Mac's Foundation), which these machines lack.
// It holds only the types and members that the program calls; the host's part is in NSApplication.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using AppKit;

namespace Foundation
{
	[AttributeUsage(AttributeTargets.Class)]
	public class RegisterAttribute : Attribute
	{
		public string Name { get; }
		public RegisterAttribute(string name) { Name = name; }
	}

	[AttributeUsage(AttributeTargets.Property)]
	public class OutletAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class ActionAttribute : Attribute
	{
		public string Selector { get; }
		public ActionAttribute(string selector) { Selector = selector; }
	}

	public class NSObject : IDisposable
	{
		public NSObject() { }
		protected NSObject(IntPtr handle) { }

		public virtual void AwakeFromNib() { }

		/// <summary>Runs the action on the main loop and waits for it; inline on the main thread.</summary>
		public void InvokeOnMainThread(Action action) { NSApplication.RunOnMainLoop(action, true); }

		public void BeginInvokeOnMainThread(Action action) { NSApplication.RunOnMainLoop(action, false); }

		public virtual void Dispose() { }
	}

	public class NSString : NSObject
	{
		readonly string value;
		public NSString(string value) { this.value = value; }
		public static implicit operator string(NSString s) { return s?.value; }
		public override string ToString() { return value; }
	}

	public class NSUrl : NSObject
	{
		public string AbsoluteString { get; }
		public NSUrl(string url) { AbsoluteString = url; }
		public NSUrl(string scheme, string host, string path) { AbsoluteString = scheme + "://" + host + path; }
		public override string ToString() { return AbsoluteString; }
	}

	public class NSError : NSObject
	{
	}

	public class NSNotification : NSObject
	{
	}

	public class NSIndexSet : NSObject, IEnumerable<nuint>
	{
		readonly List<nuint> indexes = new List<nuint>();
		public NSIndexSet(IEnumerable<int> rows) { foreach (int r in rows) indexes.Add((nuint)r); }
		public nuint Count => (nuint)indexes.Count;
		public IEnumerator<nuint> GetEnumerator() { return indexes.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}

	public class NSUserNotification : NSObject
	{
		public static NSString NSUserNotificationDefaultSoundName { get; } = new NSString("DefaultSound");
		public string Title { get; set; }
		public string InformativeText { get; set; }
		public string SoundName { get; set; }
	}

	public class NSUserNotificationCenter : NSObject
	{
		public static NSUserNotificationCenter DefaultUserNotificationCenter { get; } = new NSUserNotificationCenter();

		public void DeliverNotification(NSUserNotification notification)
		{
			// Only prints the notification, where Foundation shows it through the system's
			// notification centre.
			Console.WriteLine($"[notification] {notification.Title}: {notification.InformativeText}" + (notification.SoundName != null ? $" (sound {notification.SoundName})" : ""));
		}
	}
}
