/*
 * Sends log text to Logger under a channel name: instance calls default to the runtime type's
 * name, debug calls add " Debug" to it, and the static call uses the RenderBoss type's name.
 */
using System;

namespace RenderBoss {
	public class SelfLogging{
		string _logChannel = null;
		string logChannel{
			get{
				// Until a channel is assigned, a subclass named Foo logs to channel "Foo", and its
				// debug text goes to "Foo Debug".
				if (_logChannel == null) {
					return this.GetType().Name;
				} else {
					return _logChannel;
				}
			}
			set{
				_logChannel = value;
			}
		}

		string _logDebug = null;
		string debugChannel{
			get{
				if (_logDebug == null) {
					return this.GetType().Name + " Debug";
				} else {
					return _logDebug;
				}
			}
			set{
				_logDebug = value;
			}
		}
		public string log(string txt, string channel = null){
			if (channel == null) {
				channel = logChannel;
			}
			Logger.Add (txt, channel);
			return null;
		}
		public static string Log(string txt, string channel = null){
			if (channel == null) {
				channel = typeof(RenderBoss).Name;
			}
			Logger.Add (txt, channel);
			return null;
		}
		public string LogDebug(string txt){
			Logger.Add (txt, debugChannel);
			return null;
		}

		public static string LogError(Exception E, string txt, bool printTrace = true){
			Logger.LogError (E, txt, printTrace);
			return null;
		}
	}
}
