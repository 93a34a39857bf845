/*
 * Alignment of a WrapLayout line's leftover width.
 */
namespace PrivaVio.MAUI.Controls;

public enum WrapJustify { Start, Center, End }
