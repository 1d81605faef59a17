/*
 * Chooses a button-label style for an Apple controller. An Xbox, DualShock or DualSense profile
 * decides directly; otherwise the product category is searched case-insensitively for brand words,
 * and the vendor name is searched only when the category yields Generic.
 */
using System;

namespace GnollHackX;

/// <summary>Maps Apple controller profiles and names to a gamepad style.</summary>
public static class GHAppleGamepadMapping
{
	public const float InnerDeadzone = 0.24f;

	public static GHGamepadStyle GetStyle(GHAppleGamepadProfile profile, string? productCategory,
		string? vendorName)
	{
		switch (profile)
		{
			case GHAppleGamepadProfile.Xbox:
				return GHGamepadStyle.Xbox;
			case GHAppleGamepadProfile.DualShock:
			case GHAppleGamepadProfile.DualSense:
				return GHGamepadStyle.PlayStation;
		}
		GHGamepadStyle style = GetStyleFromText(productCategory);
		return style == GHGamepadStyle.Generic ? GetStyleFromText(vendorName) : style;
	}

	static GHGamepadStyle GetStyleFromText(string? text)
	{
		if (string.IsNullOrEmpty(text)) return GHGamepadStyle.Generic;
		// Checks run in this order, so text naming both Xbox and Switch gives Xbox.
		if (Contains(text, "Xbox")) return GHGamepadStyle.Xbox;
		if (Contains(text, "DualShock") || Contains(text, "DualSense") || Contains(text, "PlayStation"))
			return GHGamepadStyle.PlayStation;
		if (Contains(text, "Switch") || Contains(text, "Joy-Con") || Contains(text, "Nintendo"))
			return GHGamepadStyle.Nintendo;
		return GHGamepadStyle.Generic;
	}

	static bool Contains(string text, string part) => text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
}
