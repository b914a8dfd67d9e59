/*
 * Carries a parse result, a string-keyed map of ARPPSummary values, plus optional string details,
 * as event data.
 */
using System;
using System.Collections.Generic;
using ARPPLib;

namespace WinARPP {
	public class ParseCompletedEventArgs : EventArgs {
		public readonly Dictionary<string, ARPPSummary> Summary;
		public readonly Dictionary<string, string> AuxInfo;

		/// <summary>
		/// AuxInfo stays null when omitted; both dictionaries are stored by reference.
		/// </summary>
		public ParseCompletedEventArgs(Dictionary<string, ARPPSummary> result, Dictionary<string, string> auxilliaryInformation = null) {
			AuxInfo = auxilliaryInformation;
			Summary = result;
		}
	}
}
