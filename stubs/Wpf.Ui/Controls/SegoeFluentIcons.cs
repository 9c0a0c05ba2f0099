// Stand-in for the WPF-UI package (not served here): the Segoe Fluent icon names the launcher
// uses, as code points that SymbolIcon draws.
namespace Wpf.Ui.Controls;

public static class SegoeFluentIcons
{
    public const SymbolRegular Add = (SymbolRegular)0xE800;
    public const SymbolRegular ChevronDown = (SymbolRegular)0xE801;
    public const SymbolRegular ChevronUpDown = (SymbolRegular)0xE802;
    public const SymbolRegular ChromeClose = (SymbolRegular)0xE803;
    public const SymbolRegular Clear = (SymbolRegular)0xE804;
    public const SymbolRegular Copy = (SymbolRegular)0xE805;
    public const SymbolRegular Cursor = (SymbolRegular)0xE806;
    public const SymbolRegular Delete = (SymbolRegular)0xE807;
    public const SymbolRegular Dismiss = (SymbolRegular)0xE808;
    public const SymbolRegular Download = (SymbolRegular)0xE809;
    public const SymbolRegular Emoji = (SymbolRegular)0xE80A;
    public const SymbolRegular FileKeyBoard = (SymbolRegular)0xE80B;
    public const SymbolRegular GameConsole = (SymbolRegular)0xE80C;
    public const SymbolRegular Keyboard = (SymbolRegular)0xE80D;
    public const SymbolRegular KeyboardStandard = (SymbolRegular)0xE80E;
    public const SymbolRegular Link = (SymbolRegular)0xE80F;
    public const SymbolRegular LockClosed = (SymbolRegular)0xE810;
    public const SymbolRegular Mouse = (SymbolRegular)0xE811;
    public const SymbolRegular MoveMirrored = (SymbolRegular)0xE812;
    public const SymbolRegular Put = (SymbolRegular)0xE813;
    public const SymbolRegular Refresh = (SymbolRegular)0xE814;
    public const SymbolRegular Reset = (SymbolRegular)0xE815;
    public const SymbolRegular Ring = (SymbolRegular)0xE816;
    public const SymbolRegular Save = (SymbolRegular)0xE817;
    public const SymbolRegular Search = (SymbolRegular)0xE818;
    public const SymbolRegular Share = (SymbolRegular)0xE819;
    public const SymbolRegular Switch = (SymbolRegular)0xE81A;
    public const SymbolRegular TouchPointer = (SymbolRegular)0xE81B;
    public const SymbolRegular Upload = (SymbolRegular)0xE81C;
}
