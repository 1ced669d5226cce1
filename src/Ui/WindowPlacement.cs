/*
 * Three window positions; an unset WindowPlacement value equals Default, its first member.
 */
namespace SyriNia.Host.Ui;

internal enum WindowPlacement { Default, BottomRight, CenterOnOwner }
