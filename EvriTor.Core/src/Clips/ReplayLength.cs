/*
 * Holds replay lengths to 5–600 whole seconds, either by throwing or by returning false.
 */
using System;
using System.Globalization;
using System.IO;

namespace EvriTor.Core.Clips;

public static class ReplayLength
{
	public static void Validate(Int32 seconds)
	{
		if (seconds is < 5 or > 600)
			throw new InvalidDataException("Choose a whole number from 5 to 600 seconds.");
	}

	public static Boolean TryParse(String? text, out Int32 seconds)
	{
		// NumberStyles.None accepts plain digits only, so "+30" or "1,000" fail; on failure
		// seconds is reset to 0.
		if (Int32.TryParse(
				text?.Trim(),
				NumberStyles.None,
				CultureInfo.InvariantCulture,
				out seconds) &&
			seconds is >= 5 and <= 600) return true;
		seconds = 0;
		return false;
	}
}
