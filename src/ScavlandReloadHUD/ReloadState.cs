/*
 * Declares a two-coordinate HUD position and a magazine lamp state.
 */
namespace ScavlandReloadHUD;

internal struct HudPosition { internal double X, Y; }

/// <summary>
/// Hidden is value zero, so default instances are Hidden.
/// </summary>
internal enum MagazineLamp { Hidden, Red, Yellow, Green }
