/*
 * Defines the enumerations shared by the launcher core; each is a plain set of named values
 * numbered from zero in declaration order, with no behaviour of its own.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace BloodborneLauncher.Core;

/// <summary>
/// Inserting or reordering members shifts the numbers of all later ones, which matters wherever a
/// value is stored as an integer.
/// </summary>
public enum JoinKind { Join, GetNocturne, NocturneNotAvailable, Modded, ModdedUnchecked, MismatchJoinAnyway, BuildWorld, WorldNewer, WorldNotAvailable, WorldOlder, WorldModMissing }
public enum Health { Good, Warning, Bad }
public enum HostOver { Automatic, Vpn, Internet }
public enum LogLevel { Info, Step, Good, Warn, Bad }
/// <summary>
/// Platinum is 0 and Bronze is 3.
/// </summary>
public enum Grade { Platinum, Gold, Silver, Bronze }
public enum OpenVpnSetupResult { Installed, Declined, Busy, Failed, Missing, Tampered, NotOurs }
public enum LinuxVpnResult { Ok, NoHost, NoNmcli, NoPlugin, NmDown, Denied, NoProfile, NoConnection, Failed }
public enum WorldCodeKind { Ok, Newer, Bad }
public enum InstalledKind { None, Known, Unrecognised }
public enum ConfigMove { None, OldKept, Failed }
public enum SetupStep { Folder, Version, Files, Dlc }
public enum VpnKind { None, Radmin, Hamachi, ZeroTier, Tailscale, Other }
public enum VpnPhase { Off, Connecting, On, Disconnecting }
public enum VpnFailure { Unreachable, PinMismatch, Blocked, RateLimited, Refused, BadReply, Protect, Host }
public enum StartNews { None, Try, Update }

/// <summary>
/// None is zero, so a default value of this type means None.
/// </summary>
public enum VpnIdleAction { None, Disconnect, Connect }

public enum VpnIdleTrigger { Tick, WindowActivated, CoopShown, Play }
public enum SwitchKind { Toggle, Number, Choice, Text }
