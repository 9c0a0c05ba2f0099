/*
 * Declares the three fix kinds a check can name: none, firewall, next port.
 */
namespace BloodborneLauncher.Core;

public enum CheckFix { None, Firewall, NextPort }
