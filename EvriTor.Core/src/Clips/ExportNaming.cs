/*
 * Builds MP4 file names for exported clips and finds a free path for them. FileName uses the
 * clip's name, else a local timestamp parsed from Created, else its Id, passes it through
 * Sanitize, and adds aspect and caption suffixes. Unique then numbers the name until neither the
 * file nor a ".partial" file of that name exists.
 */
using System;
using System.IO;
using System.Linq;

namespace EvriTor.Core.Clips;

public static class ExportNaming
{
	public static string FileName(
		ClipRecord clip,
		Media.OutputAspectRatio aspect,
		Boolean burnedCaptions = false)
	{
		var raw = !String.IsNullOrWhiteSpace(clip.Name)
			? clip.Name
			: "Clip " + (DateTimeOffset.TryParse(clip.Created, out var created)
				? created.ToLocalTime().ToString("yyyy-MM-dd h-mm-ss tt")
				: clip.Id);
		var suffix = aspect switch
		{
			Media.OutputAspectRatio.Portrait => " 9x16",
			Media.OutputAspectRatio.Square => " 1x1",
			Media.OutputAspectRatio.Landscape => " 16x9",
			_ => "",
		} + (burnedCaptions ? " captions" : "");
		return Sanitize(raw) + suffix + ".mp4";
	}

	public static String Sanitize(String name)
	{
		var invalid = Path.GetInvalidFileNameChars()
			.Concat(['<', '>', ':', '"', '/', '\\', '|', '?', '*'])
			.ToHashSet();
		// Invalid and control characters become '-', and trailing dots are trimmed because Windows
		// drops them from file names.
		var sanitized = new String(name.Select(character => invalid.Contains(character) || Char.IsControl(character)
				? '-'
				: character)
			.ToArray()).Trim().TrimEnd('.');
		if (sanitized.Length > 80)
			sanitized = sanitized[..80].TrimEnd().TrimEnd('.');
		// Device names are checked on the part before the first dot, so "nul.txt" becomes "Clip
		// nul.txt" and "com1" becomes "Clip com1".
		var reserved = sanitized.Split('.')[0].ToUpperInvariant();
		if (reserved is "CON" or "PRN" or "AUX" or "NUL" ||
			reserved.Length == 4 && (reserved.StartsWith("COM") || reserved.StartsWith("LPT")) &&
			Char.IsDigit(reserved[3]))
			sanitized = "Clip " + sanitized;
		return sanitized.Length == 0 ? "Clip" : sanitized;
	}

	public static String Unique(
		String directory,
		String fileName,
		Func<String, Boolean>? exists = null)
	{
		exists ??= path => File.Exists(path) || File.Exists(path + ".partial");
		var stem = Path.GetFileNameWithoutExtension(fileName);
		var extension = Path.GetExtension(fileName);
		var candidate = Path.Combine(directory, fileName);
		// Numbering starts at 2, so "a.mp4" is followed by "a (2).mp4", "a (3).mp4" and so on
		// until 9999.
		for (var index = 2; exists(candidate); index++)
		{
			if (index > 9999)
				throw new IOException("Too many exports share this name. Rename the clip and try again.");
			candidate = Path.Combine(directory, $"{stem} ({index}){extension}");
		}
		return candidate;
	}
}
