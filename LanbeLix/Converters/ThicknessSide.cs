/*
 * Bit flags naming thickness sides; values combine, for example Left|Right equals 9.
 */
using System;

namespace LanbeLix.Converters
{
    [Flags]
	public enum ThicknessSide : int
	{
        Left	= 1,
        Top		= 2,
        Bottom	= 4,
        Right	= 8,
	}
}
