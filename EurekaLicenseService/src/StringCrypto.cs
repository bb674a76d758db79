/*
 * Maps fixed integer ids to the literal strings the service uses, looked up through de.
 */
using System.Collections.Generic;

/// <summary>
/// Table of the strings the service reads its literals from.
/// </summary>
public static class StringCrypto
{
	/// <summary>
	/// Filled once when the class is first used; no code here adds or removes entries afterwards.
	/// </summary>
	private static readonly Dictionary<int, string> strings = new Dictionary<int, string>
	{
		{ -128662359, "EurekaLicenseService" },
		{ -128661876, "Eureka License Event Log" },
		{ -128661872, "Eureka License Service" },
		{ -128662549, "service" },
		{ -128662425, "4Tune" },
		{ -128662408, "Hardware" },
		{ -128662527, "Service started, waiting for clients." },
		{ -128660786, "\0" },
		{ -128661427, "REQ_ERR" },
		{ -128659895, "MOD_FRL ALL_MODULES" },
		{ -128660061, "LIC_FRL" },
		{ -128659908, "Client session aborted: " },
		{ -128659959, " : Client requires license named " },
		{ -128660428, " : Client requires modules of license " },
		{ -128660230, " : Client requires floating module named " },
		{ -128660579, " : License " },
		{ -128660310, " : Floating Module " },
		{ -128659762, "Available licenses modules: " },
		{ -128661342, "RMODULE: LK not found" },
		{ -128661324, "RMODULE: LK busy" },
		{ -128662568, "PLACEHOLDER_K16B" },
		{ -128662597, "PLACEHOLDER_IV16" },
		{ -128663379, "request=" },
		{ -128663364, "datetime=" },
		{ -128663412, "yyyy-MM-dd HH:mm:ss" },
		{ -128663406, "timezone=" },
		{ -128661662, "hscode=" },
		{ -128661709, "License handshake does not match, the license must be reactivated." },
		{ -128661938, "Failed to update cache.\n" }
	};

	/// <summary>
	/// The indexer throws KeyNotFoundException for an id that is not in the table, rather than
	/// returning null.
	/// </summary>
	public static string de(int id)
	{
		return strings[id];
	}
}
