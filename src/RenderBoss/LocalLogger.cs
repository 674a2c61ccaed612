/*
 * Buffers text lines in order and joins them into one string, indented by an optional prefix.
 */
using System;
using System.Collections.Generic;

namespace RenderBoss
{
	public class LocalLogger
	{
        private List<string> Lines = new List<string>();
		private string prefix = string.Empty;

        public LocalLogger()
        {
        }

        public LocalLogger(string prefix)
        {
            this.prefix = prefix;
        }

		public void Add(string line) {
			Lines.Add (line);
		}

		public void AddRange(string[] lines){
			if (lines != null) Lines.AddRange (lines);
		}

		public override string ToString() {
			string res = "";
			try{
				// Lines a and b with prefix P give a, then a newline, then P plus four spaces,
				// then b.
				res = String.Join ("\n"+prefix+"    ", Lines.ToArray ());
			}
			catch(Exception){
				
			}

			return res;
		}
	}
}
