/*
 * Holds the co-op wizard's pages, where each choice writes a fixed set of party_* keys, and maps
 * stored settings back to a choice. Match compares a page's choices against the current values,
 * using the Shipped table for any key that has no stored value. ApplyRecommended gives Match a
 * lookup that returns null for every key, so each page resolves to the choice equal to the shipped
 * defaults, whose values are then written through the caller's setter. Pages builds new translated
 * records on every call, so nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BloodborneLauncher.Core
{
  // The co-op settings wizard's content and logic. The wizard only sets the
  // party_* keys.
  public static class CoopPresets
  {
    // What the shipped defaults mean for each page's keys — what "user's
    // choice matches no preset" is measured against.
    static readonly Dictionary<string, string> Shipped = new() {
      ["party_phantom_hp"] = "0", ["party_level_sync"] = "1", ["party_boss_drops"] = "1",
      ["party_travel_vote"] = "0", ["party_boss_hp"] = "150", ["party_boss_damage"] = "10",
      ["party_enemy_hp"] = "50", ["party_enemy_damage"] = "0", ["party_rot"] = "0",
    };

    // A single on/off key as a choice's values.
    static (string Key, string Value)[] On(string key, bool on) => [(key, on ? "1" : "0")];

    // Marks the wizard as completed.
    public const string DoneKey = "coop_wizard_done";

    /// <summary>
    /// One selectable answer on a page; Values are the key/value pairs written when it is picked
    /// and compared when Match checks it.
    /// </summary>
    public sealed record Choice(string Name, string Info, (string Key, string Value)[] Values);
    /// <summary>
    /// A wizard page; its Choices are tested in array order by Match, so the index returned refers
    /// to this array.
    /// </summary>
    public sealed record Page(string Title, string Intro, Choice[] Choices);

    // Translated at each access so language changes apply to the wizard.
    public static Page[] Pages() => [
      new(
        Localization.T("Guest health"),
        Localization.T("How much health should each joining Hunter have in your world?"),
        [
          new(
            Localization.T("Cut by 30 %"),
            Localization.T("The original Hunter's experience: Hunters who join will have 30 % less maximum health."),
            On("party_phantom_hp", true)),
          new(
            Localization.T("Full health"),
            Localization.T("Guests keep their full maximum health."),
            On("party_phantom_hp", false)),
        ]),
      new(
        Localization.T("Scaling presets"),
        Localization.T("How much tougher should enemies and bosses be for each Hunter in your world?"),
        [
          new(
            Localization.T("Vanilla"),
            Localization.T("The game's own numbers: boss health 100 %, no extra damage, no enemy scaling. The easy way to play seamless, for players who want a stress-free experience."),
            [("party_boss_hp", "100"), ("party_boss_damage", "0"), ("party_enemy_hp", "0"), ("party_enemy_damage", "0")]),
          new(
            Localization.T("Seamless (recommended)"),
            Localization.T("Rowan's numbers: boss health 150 %, boss damage +10 %, enemy health 50 %. The normal experience: easy for veterans, still enjoyable. The recommended experience."),
            [("party_boss_hp", "150"), ("party_boss_damage", "10"), ("party_enemy_hp", "50"), ("party_enemy_damage", "0")]),
          new(
            Localization.T("Nightwatch"),
            Localization.T("Boss health 200 %, boss damage +20 %, enemy health 100 %, enemy damage +10 %. The hard experience, for parties that want a fight."),
            [("party_boss_hp", "200"), ("party_boss_damage", "20"), ("party_enemy_hp", "100"), ("party_enemy_damage", "10")]),
        ]),
      new(
        Localization.T("Rot on death"),
        Localization.T("Should Hunters suffer an additional penalty on death?"),
        [
          new(Localization.T("Off"), Localization.T("No penalty for dying."), On("party_rot", false)),
          new(Localization.T("On"), Localization.T("Each death adds a penalty, stacking up to five times; resting at a lamp removes it."), On("party_rot", true)),
        ]),
      new(
        Localization.T("Level sync"),
        Localization.T("How should guest Hunters be scaled in your world?"),
        [
          new(Localization.T("On"), Localization.T("The original Hunter's experience: a Hunter whose level is above the host's range is scaled down while they play in the host's world."), On("party_level_sync", true)),
          new(Localization.T("Off"), Localization.T("All Hunters keep their original stats and are not scaled down to match the host's stats."), On("party_level_sync", false)),
        ]),
      new(
        Localization.T("Boss drops for guests"),
        Localization.T("What do guest Hunters get from defeating bosses?"),
        [
          new(Localization.T("On"), Localization.T("The item a world boss drops for the host also goes to every guest who is there, once, in their own save."), On("party_boss_drops", true)),
          new(Localization.T("Off"), Localization.T("Only the host gets boss drops. Guest Hunters will have to go back to their own worlds to obtain boss drops."), On("party_boss_drops", false)),
        ]),
      new(
        Localization.T("Travel by vote"),
        Localization.T("Who decides when the hunting party travels by lamp, headstone, or Hunter's Mark?"),
        [
          new(Localization.T("Off"), Localization.T("Whoever travels takes the party along."), On("party_travel_vote", false)),
          new(Localization.T("On"), Localization.T("Travel needs every member's approval; one refusal cancels it."), On("party_travel_vote", true)),
        ]),
    ];

    // Recommended everywhere: the choices matching the shipped defaults
    // (Scaling presets → Seamless).
    public static void ApplyRecommended(Action<string, string> set)
    {
      // With every lookup null, only Shipped decides the match, e.g. Guest health resolves to Full
      // health (party_phantom_hp "0") and Scaling to Seamless. Every page needs a choice equal to
      // the shipped values, because a Match result of -1 would throw when used as an index here.
      foreach (var p in Pages())
        foreach (var (k, v) in p.Choices[Match(p, _ => null)!].Values)
          set(k, v);
    }

    // The index of the choice matching the user's current values, or -1 for a
    // custom combination.
    public static int Match(Page page, Func<string, string?> raw)
    {
      // The first choice whose pairs all match wins. A key with no stored value falls back to
      // Shipped, so every key a choice sets must be in Shipped or the lookup throws. Example on
      // Scaling: raw gives "150" for party_boss_hp and null elsewhere, Shipped supplies 10, 50 and
      // 0, and the result is 1 (Seamless).
      for (var i = 0; i < page.Choices.Length; i++)
        if (page.Choices[i].Values.All(v => (raw(v.Key) ?? Shipped[v.Key]) == v.Value)) return i;
      // No choice fits every pair, for example party_boss_hp stored as "175", so the page counts
      // as a custom combination.
      return -1;
    }
  }
}
