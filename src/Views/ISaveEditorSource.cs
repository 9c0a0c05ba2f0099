/*
 * Declares the backend the save editor talks to: one Run call for commands and a GameRunning flag.
 * The world and Nocturne members have defaults that report nothing and change nothing unless an
 * implementer overrides them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static BloodborneLauncher.Core.WorldSaves;

namespace BloodborneLauncher.Views;

// What the editor reads saves through and writes edits to.
public interface ISaveEditorSource
{
    Task<string> Run(string command, string kind, int? slot = null, object? edit = null, string? backup = null);
    bool GameRunning { get; }

    Task<IReadOnlyList<Entry>> Worlds() => Task.FromResult<IReadOnlyList<Entry>>(Array.Empty<Entry>());
    string? PlayingWorld => null;
    Task UseWorld(string folder) => Task.CompletedTask;
    bool? NocturneOn => null;
    Task SetNocturne(bool on) => Task.CompletedTask;
}
