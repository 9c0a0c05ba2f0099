using System;

namespace BloodborneLauncher.Core
{
  // The Host mode's rule that ties "Show me in the browser" to the party's
  // settings: a public party that is shown is also a public lobby; a private
  // party never reaches the lobby pool. Pure settings logic, kept free of WPF.
  public static class CoopHostMode
  {
    // Apply the whole rule at once: `isPublic` is the "everyone may join"
    // toggle, `show` the "Show me in the browser" value.
    public static void Apply(bool isPublic, bool show, string currentVpnPref, Action<string, string> setIni)
    {
      // A public party is also a public lobby; a private one is neither
      setIni("party_vpn_lobby", isPublic && show ? "1" : "0");
      // The browser listing IS the wire discovery: hiding hides both
      setIni("party_discovery", show ? "1" : "0");
      // Whatever vpn preference is on stays on; off (or unset) becomes auto,
      // and a public party always uses auto.
      setIni("party_open", show ? "1" : "0");
      // For example, a private party with "off" or nothing stored gets "auto", a private party
      // with any other value keeps it, and a public party gets "auto" whatever was stored.
      setIni("party_vpn",
        isPublic || string.IsNullOrEmpty(currentVpnPref) || currentVpnPref == "off" ? "auto" : currentVpnPref);
    }

    // Re-apply the rule when the settings disagree: true when a fix was
    // written.
    public static bool Repair(bool isPublic, Func<string, string, string> get, Action<string, string> setIni)
    {
      // An unset discovery key counts as shown. Any value but "1" counts as hidden, and a repair
      // then rewrites it to "0".
      var show  = get("party_discovery", "1");
      var lobby = isPublic && show == "1" ? "1" : "0";
      // Only party_open and party_vpn_lobby are checked, so a party_vpn value on its own never
      // triggers a repair.
      if (show == get("party_open", "0") && get("party_vpn_lobby", "0") == lobby) return false;
      Apply(isPublic, show == "1", get("party_vpn", "auto"), setIni);
      return true;
    }

    // The server browser's name filter: a case-insensitive substring match,
    // empty search matching everything
    public static bool MatchesSearch(string name, string search)
      => name.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase);
  }
}
