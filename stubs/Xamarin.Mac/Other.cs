// Stand-in for macOS's frameworks (Xamarin.Mac's System.nfloat, CoreGraphics, WebKit, AVFoundation
// and ObjCRuntime), which these machines lack. Nothing is drawn or played: what would be is printed.
using System;
using Foundation;

namespace System
{
	public struct nfloat : IComparable<nfloat>
	{
		// Mono's runtime treats System.nfloat as a native type and reads its value from a field named v.
		readonly double v;
		nfloat(double value) { v = value; }

		public static implicit operator nfloat(int value) { return new nfloat(value); }
		public static implicit operator nfloat(float value) { return new nfloat(value); }
		public static explicit operator nfloat(double value) { return new nfloat(value); }
		public static implicit operator double(nfloat value) { return value.v; }
		public static explicit operator float(nfloat value) { return (float)value.v; }
		public static explicit operator int(nfloat value) { return (int)value.v; }

		public static nfloat operator -(nfloat a) { return new nfloat(-a.v); }
		public static nfloat operator +(nfloat a, nfloat b) { return new nfloat(a.v + b.v); }
		public static nfloat operator -(nfloat a, nfloat b) { return new nfloat(a.v - b.v); }
		public static nfloat operator *(nfloat a, nfloat b) { return new nfloat(a.v * b.v); }
		public static nfloat operator /(nfloat a, nfloat b) { return new nfloat(a.v / b.v); }
		public static bool operator <(nfloat a, nfloat b) { return a.v < b.v; }
		public static bool operator >(nfloat a, nfloat b) { return a.v > b.v; }
		public static bool operator <=(nfloat a, nfloat b) { return a.v <= b.v; }
		public static bool operator >=(nfloat a, nfloat b) { return a.v >= b.v; }
		public static bool operator ==(nfloat a, nfloat b) { return a.v == b.v; }
		public static bool operator !=(nfloat a, nfloat b) { return a.v != b.v; }

		public int CompareTo(nfloat other) { return v.CompareTo(other.v); }
		public override bool Equals(object obj) { return obj is nfloat f && f.v == v; }
		public override int GetHashCode() { return v.GetHashCode(); }
		public override string ToString() { return v.ToString(); }
	}
}

namespace CoreGraphics
{
	public struct CGPoint
	{
		public nfloat X { get; set; }
		public nfloat Y { get; set; }
		public CGPoint(double x, double y) { X = (nfloat)x; Y = (nfloat)y; }
		public static bool operator ==(CGPoint a, CGPoint b) { return a.X == b.X && a.Y == b.Y; }
		public static bool operator !=(CGPoint a, CGPoint b) { return !(a == b); }
		public override bool Equals(object obj) { return obj is CGPoint p && p == this; }
		public override int GetHashCode() { return X.GetHashCode() ^ Y.GetHashCode(); }
	}

	public struct CGSize
	{
		public nfloat Width { get; set; }
		public nfloat Height { get; set; }
		public CGSize(double width, double height) { Width = (nfloat)width; Height = (nfloat)height; }
	}

	public struct CGRect
	{
		public static readonly CGRect Null = new CGRect(double.PositiveInfinity, double.PositiveInfinity, 0, 0);

		public CGPoint Location { get; set; }
		public CGSize Size { get; set; }
		public CGRect(double x, double y, double width, double height) : this(new CGPoint(x, y), new CGSize(width, height)) { }
		public CGRect(CGPoint location, CGSize size) { Location = location; Size = size; }
		public nfloat X => Location.X;
		public nfloat Y => Location.Y;
		public nfloat Width => Size.Width;
		public nfloat Height => Size.Height;

		public static bool operator ==(CGRect a, CGRect b) { return a.Location == b.Location && a.Width == b.Width && a.Height == b.Height; }
		public static bool operator !=(CGRect a, CGRect b) { return !(a == b); }
		public override bool Equals(object obj) { return obj is CGRect r && r == this; }
		public override int GetHashCode() { return Location.GetHashCode() ^ Width.GetHashCode() ^ Height.GetHashCode(); }
	}
}

namespace WebKit
{
	public class WKWebView : AppKit.NSView
	{
		public string Html { get; private set; } = "";
		/// <summary>
		/// Only stores the string and returns null, unlike WebKit's WKWebView, which loads the page
		/// and returns a navigation object.
		/// </summary>
		public NSObject LoadHtmlString(string htmlString, NSUrl baseUrl) { Html = htmlString; return null; }
	}
}

namespace AVFoundation
{
	public class AVAudioPlayer : NSObject
	{
		readonly NSUrl url;
		/// <summary>
		/// Never reports an error, even for a file that cannot be opened, unlike AVFoundation,
		/// which sets outError then.
		/// </summary>
		public AVAudioPlayer(NSUrl url, string fileTypeHint, out NSError outError) { this.url = url; outError = null; }
		public bool Play() { Console.WriteLine("[play] " + url); return true; }
	}
}

namespace ObjCRuntime
{
	public static class Runtime
	{
	}
}
