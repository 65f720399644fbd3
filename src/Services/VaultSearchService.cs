/*
 * Filters vault items against a free-text query in memory. The query is normalized and split into
 * terms, each held in four forms; each item's own text, kind aliases, folder and playlist details
 * become candidates normalized the same way. An item passes only when every term appears in some
 * candidate in at least one form, so terms combine with AND.
 */
using System.IO;
using TSentinelVault.Models;

namespace TSentinelVault.Services;

/// Offline Thai-aware search. Handles Unicode/NFC, Thai tone marks and
/// close compound spelling while never using the network or an external index.
public static class VaultSearchService
{
	public static IEnumerable<VaultItem> Filter(
		IEnumerable<VaultItem> items,
		string query,
		IReadOnlyCollection<VaultFolder>? folders = null,
		IReadOnlyCollection<VaultPlaylist>? playlists = null)
	{
		var terms = CreateTerms(query);
		// A blank or punctuation-only query yields no terms, so the input is returned unfiltered.
		if (terms.Count == 0) return items;

		// Both lookups are built once per call rather than per item; ToDictionary throws if two
		// folders share an Id.
		var folderLookup = (folders ?? Array.Empty<VaultFolder>()).ToDictionary(folder => folder.Id);
		// Maps each item id to every playlist listing it.
		var playlistsByItem = (playlists ?? Array.Empty<VaultPlaylist>())
			.SelectMany(playlist => playlist.ItemIds.Select(itemId => (itemId, playlist)))
			.GroupBy(entry => entry.itemId)
			.ToDictionary(group => group.Key, group => group.Select(entry => entry.playlist).ToArray());

		// Deferred: Matches runs only as the caller enumerates.
		return items.Where(item => Matches(item, terms, folderLookup, playlistsByItem));
	}

	private static bool Matches(
		VaultItem item,
		IReadOnlyList<SearchTerm> terms,
		IReadOnlyDictionary<Guid, VaultFolder> folders,
		IReadOnlyDictionary<Guid, VaultPlaylist[]> playlistsByItem)
	{
		var fields = new List<string>
		{
			item.Name,
			Path.GetFileNameWithoutExtension(item.Name),
			item.Description,
			item.Extension,
			item.Extension.TrimStart('.'),
			item.KindDisplay,
			KindAliases[item.Kind],
			item.CustomIcon
		};

		if (item.FolderId is { } folderId && folders.TryGetValue(folderId, out var folder))
		{
			fields.Add(folder.Name);
			fields.Add(folder.Description);
			fields.Add(folder.Icon);
		}

		if (playlistsByItem.TryGetValue(item.Id, out var itemPlaylists))
		{
			foreach (var playlist in itemPlaylists)
			{
				fields.Add(playlist.Name);
				fields.Add(playlist.Description);
				fields.Add(playlist.Icon);
			}
		}

		// Blank fields are dropped before the four-way normalization.
		var candidates = fields
			.Where(field => !string.IsNullOrWhiteSpace(field))
			.Select(field => new SearchCandidate(field))
			.ToArray();

		// Example: query "red car" matches an item named "Red.png" filed in folder "Car", since
		// each term may be found in a different field.
		return terms.All(term => candidates.Any(candidate => candidate.Contains(term)));
	}

	private static IReadOnlyList<SearchTerm> CreateTerms(string query)
	{
		var normalized = Normalize(query, false);
		if (normalized.Length == 0) return Array.Empty<SearchTerm>();

		return normalized
			.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			.Select(term => new SearchTerm(term))
			.Where(term => term.Exact.Length > 0)
			.ToArray();
	}

	/// <summary>
	/// When removeThaiMarks is set, FormD splits composed characters into base and marks before the
	/// Thai range is dropped; the result is recomposed to FormC.
	/// </summary>
	private static string Normalize(string? value, bool removeThaiMarks)
	{
		if (string.IsNullOrWhiteSpace(value)) return string.Empty;

		var decomposed = value.Normalize(removeThaiMarks
			? System.Text.NormalizationForm.FormD
			: System.Text.NormalizationForm.FormC);
		var builder = new System.Text.StringBuilder(decomposed.Length);
		var pendingSeparator = false;

		foreach (var character in decomposed)
		{
			var category = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character);
			// Dropping surrogates removes characters outside the Basic Multilingual Plane, such as
			// emoji, entirely.
			if (category is System.Globalization.UnicodeCategory.Control or
				System.Globalization.UnicodeCategory.Format or
				System.Globalization.UnicodeCategory.Surrogate)
				continue;

			if (removeThaiMarks && character is >= '\u0e47' and <= '\u0e4c')
				continue;
			// Whitespace, punctuation and symbols become one pending space, written only before
			// later content, so "__My_Photo.JPG" yields "my photo jpg" with no leading or doubled
			// spaces.
			if (char.IsWhiteSpace(character) || category is >= System.Globalization.UnicodeCategory.ConnectorPunctuation and <= System.Globalization.UnicodeCategory.OtherSymbol)
			{
				pendingSeparator = builder.Length > 0;
				continue;
			}

			if (pendingSeparator)
			{
				builder.Append(' ');
				pendingSeparator = false;
			}
			builder.Append(char.ToLowerInvariant(character));
		}

		return builder.ToString().Trim().Normalize(System.Text.NormalizationForm.FormC);
	}

	/// <summary>
	/// Removing separators lets the query "myphoto" match a field normalized to "my photo jpg".
	/// </summary>
	private static string Compact(string value) => value.Replace(" ", string.Empty, StringComparison.Ordinal);

	private sealed class SearchCandidate
	{
		public SearchCandidate(string value)
		{
			Exact = Normalize(value, false);
			ExactCompact = Compact(Exact);
			Loose = Normalize(value, true);
			LooseCompact = Compact(Loose);
		}

		private string Exact { get; }
		private string ExactCompact { get; }
		private string Loose { get; }
		private string LooseCompact { get; }

		/// <summary>
		/// Each term form is compared ordinally with the same candidate form; the loose pair lets a
		/// query typed without Thai tone marks match text that has them.
		/// </summary>
		public bool Contains(SearchTerm term) =>
			Exact.Contains(term.Exact, StringComparison.Ordinal) ||
			ExactCompact.Contains(term.ExactCompact, StringComparison.Ordinal) ||
			Loose.Contains(term.Loose, StringComparison.Ordinal) ||
			LooseCompact.Contains(term.LooseCompact, StringComparison.Ordinal);
	}

	private sealed class SearchTerm
	{
		/// <summary>
		/// CreateTerms already normalized the value, so only the loose form needs another pass.
		/// </summary>
		public SearchTerm(string value)
		{
			Exact = value;
			ExactCompact = Compact(value);
			Loose = Normalize(value, true);
			LooseCompact = Compact(Loose);
		}

		public string Exact { get; }
		public string ExactCompact { get; }
		public string Loose { get; }
		public string LooseCompact { get; }
	}

	private static readonly IReadOnlyDictionary<VaultFileKind, string> KindAliases = new Dictionary<VaultFileKind, string>
	{
		[VaultFileKind.Image] = "รูป รูปภาพ ภาพ ภาพถ่าย photo photos image images picture pictures jpg jpeg png gif webp heic",
		[VaultFileKind.Video] = "วิดีโอ หนัง คลิป video videos movie movies clip clips mp4 mov mkv avi webm",
		[VaultFileKind.Audio] = "เพลง เสียง ดนตรี audio music song songs sound sounds mp3 wav flac m4a",
		[VaultFileKind.Document] = "เอกสาร หนังสือ ข้อความ document documents text pdf word excel powerpoint office doc docx xls xlsx ppt pptx txt",
		[VaultFileKind.Archive] = "ไฟล์บีบอัด บีบอัด archive archives compressed zip rar 7z tar gz",
		[VaultFileKind.Other] = "อื่น อื่นๆ ไฟล์อื่น other others file files"
	};
}
