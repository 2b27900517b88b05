/*
 * Parses a CSV file into rows of Field objects, each of which remembers where its raw text sits in
 * Original. The constructor checks the header and the price column as it goes. Editing helpers
 * take a value function that gives a field's current text, pending edits included, and they skip
 * rows in the Deleted set. Export then splices the edits and deletions into the original text and
 * appends new rows, so untouched bytes are written back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

/// <summary>
/// Offset and Length locate the cell's raw text in Original, quotes included; rows created later
/// use Offset -1 because they have no source text.
/// </summary>
class Field {
	public int Offset, Length; public string Value; public string ImportedValue; public bool Quoted;
	/// <summary>
	/// Quotes the value if the cell was quoted or if the value contains a comma, quote or line
	/// break, doubling inner quotes, so a"b becomes "a""b".
	/// </summary>
	public string Render(string value) {
		return Quoted || value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0
			? "\"" + value.Replace("\"", "\"\"") + "\""
			: value;
	}
}
class Csv {
	const string AllowedNameCharacters =
		"abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789 áäčďéěëíľĺňóöôőřšťúůüűýžÁÄČĎÉĚËÍĽĹŇÓÖÔŐŘŠŤÚÜŰÝŽ.,?!_-+*/%°&€()ŕŔ´";
	/// <summary>
	/// \G anchors each match at the current offset; group 1 is either a quoted cell with doubled
	/// quotes or unquoted text, and group 2 is the separator or end of text.
	/// </summary>
	static readonly Regex Cell = new Regex(@"\G(""(?:[^""]|"""")*""|[^"",\r\n]*)(,|\r\n|\r|\n|$)");
	public string Original, Path;
	public int OriginalRowCount;
	public Encoding Encoding;
	public readonly HashSet<List<Field>> Deleted = new HashSet<List<Field>>();
	public List<List<Field>> Rows = new List<List<Field>>();
	public int Name, Price, Code, Type, ItemId, ParentId, ColorIndex;
	public Csv(string path, Stream input = null) {
		Path = path;
		// The strict UTF-8 decoder throws on invalid bytes, and BOM detection may switch the
		// encoding; CurrentEncoding is read only after ReadToEnd so it reflects that detection.
		using (StreamReader reader = new StreamReader(input ?? File.OpenRead(path), new UTF8Encoding(false, true), true)) {
			Original = reader.ReadToEnd();
			Encoding = reader.CurrentEncoding;
		}
		List<Field> row = new List<Field>();
		int offset = 0;
		while (offset < Original.Length) {
			Match m = Cell.Match(Original, offset);
			// A failed or misplaced match means malformed input, such as an unclosed quote; the
			// zero-length check also stops the loop from running without advancing.
			if (!m.Success || m.Index != offset || m.Length == 0) throw new FormatException("Neplatný formát CSV pri riadku " + (Rows.Count + 1) + ".");
			Group g = m.Groups[1]; bool quoted = g.Value.StartsWith("\"");
			row.Add(new Field { Offset = g.Index, Length = g.Length, Quoted = quoted,
				Value = quoted ? g.Value.Substring(1, g.Length - 2).Replace("\"\"", "\"") : g.Value });
			offset += m.Length;
			// A line break or end of text closes the row; a blank line yields one empty field and
			// is dropped.
			if (m.Groups[2].Value != ",") { if (row.Count > 1 || row[0].Length > 0) Rows.Add(row); row = new List<Field>(); }
		}
		// Text ending in a comma leaves a row open; it gets a final empty field at the end offset,
		// so "a,b," yields three fields.
		if (row.Count > 0) { row.Add(new Field { Offset = offset, Value = "" }); Rows.Add(row); }
		if (Rows.Count == 0) throw new FormatException("CSV je prázdny.");
		// Header matching ignores case and surrounding spaces; a missing column gets index -1.
		List<string> header = Rows[0].ConvertAll(f => f.Value.Trim().ToLowerInvariant());
		Name = header.IndexOf("name"); Price = header.IndexOf("price"); Code = header.IndexOf("code");
		Type = header.IndexOf("type");
		ItemId = header.IndexOf("item_id"); ParentId = header.IndexOf("parent_id");
		ColorIndex = header.IndexOf("color");
		if (Name < 0 || Price < 0) throw new FormatException("V hlavičke chýba stĺpec name alebo price.");
		OriginalRowCount = Rows.Count;
		for (int i = 1; i < Rows.Count; i++) {
			List<Field> current = Rows[i];
			// An unquoted price with a decimal comma, such as 12,50, splits into cells "12" and
			// "50" and leaves one extra column. The two cells are merged back into "12,50", with
			// Length covering both cells and the comma between them.
			if (current.Count == header.Count + 1) {
				Field first = current[Price], second = current[Price + 1];
				if (!first.Quoted && !second.Quoted && Regex.IsMatch(first.Value.Trim(), @"^[+-]?[0-9]+$") &&
					Regex.IsMatch(second.Value.Trim(), @"^[0-9]+$")) {
					first.Length = second.Offset + second.Length - first.Offset;
					first.Value = first.Value.Trim() + "," + second.Value.Trim();
					current.RemoveAt(Price + 1);
				}
			}
			if (current.Count != header.Count) throw new FormatException("Záznam " + (i + 1) + " má nesprávny počet stĺpcov. Skontrolujte cenu a oddeľovače.");
			Field priceField = current[Price];
			// An empty price cell remains empty.
			if (string.IsNullOrWhiteSpace(priceField.Value)) continue;
			decimal price;
			if (!TryPrice(priceField.Value, out price)) throw new FormatException("Neplatná cena pri položke „" + current[Name].Value + "“ (záznam " + (i + 1) + ").");
			// A comma price is stored in dot form, and ImportedValue keeps the raw text so Export
			// can compare against it. Quoted is cleared so the value is written without quotes.
			if (priceField.Value.IndexOf(',') >= 0) {
				priceField.ImportedValue = priceField.Value;
				priceField.Value = priceField.Value.Trim().Replace(',', '.');
				priceField.Quoted = false;
			}
		}
	}
	/// <summary>
	/// Appends a group (type 2) or product (type 1) with default values and returns it; it throws
	/// unless both type and item_id exist.
	/// </summary>
	public List<Field> AddRow(bool group, Func<Field, string> value) {
		if (Type < 0 || ItemId < 0) throw new FormatException("CSV musí obsahovať stĺpce type a item_id.");
		List<Field> header = Rows[0], row = header.ConvertAll(f => new Field { Offset = -1, Value = "" });
		row[Name].Value = group ? "Nová skupina" : "Nový tovar";
		row[Price].Value = "0"; row[Type].Value = group ? "2" : "1";
		int amount = header.FindIndex(f => string.Equals(f.Value.Trim(), "amount", StringComparison.OrdinalIgnoreCase));
		int vat = header.FindIndex(f => string.Equals(f.Value.Trim(), "vat", StringComparison.OrdinalIgnoreCase));
		if (amount >= 0) row[amount].Value = "1";
		if (vat >= 0) row[vat].Value = "0";
		// The chosen id is the smallest positive integer not used as an item_id or parent_id in
		// any row, deleted rows included; used {1,2,4} gives 3. Products always get item_id 0.
		HashSet<int> used = new HashSet<int>();
		for (int i = 1; i < Rows.Count; i++) {
			int parsed;
			if (int.TryParse(value(Rows[i][ItemId]), out parsed)) used.Add(parsed);
			if (ParentId >= 0 && int.TryParse(value(Rows[i][ParentId]), out parsed)) used.Add(parsed);
		}
		int next = 1; while (used.Contains(next)) next++;
		row[ItemId].Value = group ? next.ToString(CultureInfo.InvariantCulture) : "0";
		Rows.Add(row);
		return row;
	}
	/// <summary>
	/// Maps the item_id of each live type-2 row to its name; a repeated id keeps the later row's
	/// name.
	/// </summary>
	public Dictionary<string, string> GroupNames(Func<Field, string> value) {
		Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.Ordinal);
		if (Type < 0 || ItemId < 0) return names;
		for (int i = 1; i < Rows.Count; i++) {
			List<Field> row = Rows[i];
			if (Deleted.Contains(row)) continue;
			string id = value(row[ItemId]).Trim();
			if (value(row[Type]) == "2" && id.Length > 0) names[id] = value(row[Name]);
		}
		return names;
	}
	/// <summary>
	/// Returns "" when the row has no parent, otherwise the group name, or "ID x" when no group
	/// matches.
	/// </summary>
	public string ParentName(List<Field> row, Dictionary<string, string> groups, Func<Field, string> value) {
		string id = ParentId < 0 ? "" : value(row[ParentId]).Trim();
		if (id.Length == 0) return "";
		string name;
		return groups.TryGetValue(id, out name) ? name : "ID " + id;
	}
	/// <summary>
	/// Returns the first problem found among live groups, either a non-positive or non-integer id
	/// or a repeated id, or null when there is none.
	/// </summary>
	public string GroupIdError(Func<Field, string> value) {
		if (Type < 0) return null;
		HashSet<int> used = new HashSet<int>();
		for (int i = 1; i < Rows.Count; i++) {
			List<Field> row = Rows[i];
			if (Deleted.Contains(row) || value(row[Type]).Trim() != "2") continue;
			int id;
			if (ItemId < 0 || !int.TryParse(value(row[ItemId]), NumberStyles.Integer, CultureInfo.InvariantCulture, out id) || id <= 0) return "Skupina „" + value(row[Name]) + "“ musí mať kladné celé číslo v item_id.";
			if (!used.Add(id)) return "ID skupiny " + id + " je použité viackrát. Každá skupina musí mať jedinečné item_id.";
		}
		return null;
	}
	/// <summary>
	/// Integer item_ids are normalized so "007" and "7" collide; 0 maps to "" so the many products
	/// with id 0 are not reported.
	/// </summary>
	public string DuplicateKey(int column, string value) {
		string normalized = value.Trim();
		if (column == ItemId) {
			int id;
			if (int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) return id == 0 ? "" : id.ToString(CultureInfo.InvariantCulture);
		}
		return normalized;
	}
	/// <summary>
	/// Collects keys that occur more than once among live rows; empty keys are ignored.
	/// </summary>
	public HashSet<string> Duplicates(int column, Func<Field, string> value) {
		HashSet<string> result = new HashSet<string>(StringComparer.Ordinal);
		if (column < 0) return result;
		HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
		for (int i = 1; i < Rows.Count; i++) {
			List<Field> row = Rows[i];
			if (Deleted.Contains(row)) continue;
			string keyValue = DuplicateKey(column, value(row[column]));
			if (keyValue.Length > 0 && !seen.Add(keyValue)) result.Add(keyValue);
		}
		return result;
	}
	/// <summary>
	/// Only letters (including Slovak diacritics), digits, spaces and a fixed set of
	/// punctuation and symbols are allowed.
	/// </summary>
	public static bool IsValidName(string name) {
		if (string.IsNullOrWhiteSpace(name)) return false;
		foreach (char c in name) if (AllowedNameCharacters.IndexOf(c) < 0) return false;
		return true;
	}
	/// <summary>
	/// Commas become points, and only a sign and one decimal point are accepted, so "1,5" parses as
	/// 1.5 but "1.234,5" fails.
	/// </summary>
	public static bool TryPrice(string value, out decimal price) {
		return decimal.TryParse(value.Trim().Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
			CultureInfo.InvariantCulture, out price);
	}
	public static string FormatPrice(string value) {
		decimal price;
		if (!TryPrice(value, out price)) return value;
		// Rounds to two places with midpoints away from zero, so "2.345" becomes "2.35";
		// unparsable text is returned unchanged.
		return Math.Round(price, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);
	}
	public byte[] Export(Dictionary<Field, string> edits) {
		// Works on a copy so the caller's edits dictionary is left unchanged.
		edits = new Dictionary<Field, string>(edits);
		// Every price is normalized, and an edit is kept only if the result differs from the
		// imported text. An imported "12,50" is therefore rewritten as 12.50, while "12.50" stays
		// untouched.
		for (int i = 1; i < Rows.Count; i++) {
			Field field = Rows[i][Price]; string value;
			string current = edits.TryGetValue(field, out value) ? value : field.Value;
			string normalized = FormatPrice(current);
			if (normalized != (field.ImportedValue ?? field.Value)) edits[field] = normalized; else edits.Remove(field);
		}
		// Drop edits of fields that belong to a deleted row.
		foreach (List<Field> row in Deleted) {
			foreach (Field edited in row) edits.Remove(edited);
			// New rows have no source bytes; deleting one simply omits it from the output.
			if (row[0].Offset < 0) continue;
			// Removing the row also removes its trailing CSV separator/newline.
			Field last = row[row.Count - 1];
			int end = last.Offset + last.Length;
			if (end < Original.Length && Original[end] == '\r') end++;
			if (end < Original.Length && Original[end] == '\n') end++;
			// A synthetic field spanning the whole row and its line break is replaced with an
			// empty string.
			edits[new Field { Offset = row[0].Offset, Length = end - row[0].Offset }] = "";
		}
		List<Field> fields = new List<Field>(edits.Keys);
		// Sorting by offset lets the reverse loop below splice without shifting positions it has
		// yet to use; fields of new rows have Offset -1 and are skipped.
		fields.Sort((a, b) => a.Offset.CompareTo(b.Offset));
		StringBuilder text = new StringBuilder(Original);
		// Apply right-to-left so earlier offsets stay valid.
		for (int i = fields.Count - 1; i >= 0; i--) {
			Field field = fields[i];
			if (field.Offset < 0) continue;
			text.Remove(field.Offset, field.Length).Insert(field.Offset, field.Render(edits[field]));
		}
		// Surviving new rows are appended after the source text, using the first line-break style
		// found in it.
		if (Rows.GetRange(OriginalRowCount, Rows.Count - OriginalRowCount).Exists(row => !Deleted.Contains(row))) {
			Match newline = Regex.Match(Original, "\r\n|\r|\n");
			string sep = newline.Success ? newline.Value : Environment.NewLine;
			bool trailingNewline = Original.EndsWith("\n") || Original.EndsWith("\r");
			// Makes sure the first appended row starts on its own line.
			if (text.Length > 0 && text[text.Length - 1] != '\r' && text[text.Length - 1] != '\n') text.Append(sep);
			for (int i = OriginalRowCount; i < Rows.Count; i++) {
				List<Field> row = Rows[i];
				if (Deleted.Contains(row)) continue;
				for (int j = 0; j < row.Count; j++) {
					if (j > 0) text.Append(',');
					Field field = row[j];
					string edited;
					text.Append(field.Render(edits.TryGetValue(field, out edited) ? edited : field.Value));
				}
				// A row gets a trailing break only if a later live row follows or the source
				// itself ended with a line break.
				if (trailingNewline || Rows.FindIndex(i + 1, rowToWrite => !Deleted.Contains(rowToWrite)) >= 0) text.Append(sep);
			}
		}
		// Keep the source's byte order mark, if it had one.
		byte[] preamble = Encoding.GetPreamble(), body = Encoding.GetBytes(text.ToString()),
			bytes = new byte[preamble.Length + body.Length];
		Buffer.BlockCopy(preamble, 0, bytes, 0, preamble.Length);
		Buffer.BlockCopy(body, 0, bytes, preamble.Length, body.Length);
		return bytes;
	}
}
