/*
 * Lazily loads a JSON catalog from a folder on the first lookup. It reads item details keyed by
 * numeric property names, then spells as an array of objects with an int "id", then optional quest
 * notes. Each quest note must name an item already loaded. Any bad file or entry ends the load
 * with InvalidDataException. A static facade binds one shared instance to catalog/nc under the
 * app's base directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace LineageStatusMonitor
{
    /// <summary>
    /// 讀取 app 執行目錄下的 catalog/nc，不寫死任何道具或法術 ID。
    /// </summary>
    public sealed class ItemDetailData
    {
        private readonly string folder;
        /// <summary>
        /// Null until a load fully succeeds, so it doubles as the loaded flag.
        /// </summary>
        private Dictionary<int, JsonElement> items;
        private Dictionary<int, JsonElement> spells;
        private Dictionary<int, string> questNotes;

        public ItemDetailData(string folder)
        {
            this.folder = folder;
        }

        private void Load()
        {
            // Because items is assigned last, a load that threw leaves it null, and the next
            // lookup rereads every file.
            if (items != null) return;
            var nextItems = new Dictionary<int, JsonElement>();
            var nextSpells = new Dictionary<int, JsonElement>();
            Read("item_details.json", root =>
            {
                if (root.ValueKind != JsonValueKind.Object) throw new InvalidDataException("根節點必須是物件。");
                foreach (var p in root.EnumerateObject())
                {
                    int id;
                    if (!int.TryParse(p.Name, out id) || p.Value.ValueKind != JsonValueKind.Object)
                        throw new InvalidDataException("道具 ID 或資料格式錯誤。");
                    // Clone is required because Read disposes the document after parsing. Keys
                    // such as "1" and "01" both parse to 1, so Add throws ArgumentException, which
                    // Read wraps.
                    nextItems.Add(id, p.Value.Clone());
                }
            });
            Read("spells.json", root =>
            {
                if (root.ValueKind != JsonValueKind.Array) throw new InvalidDataException("根節點必須是陣列。");
                foreach (var e in root.EnumerateArray())
                {
                    int id; JsonElement idElement;
                    // TryGetInt32 rejects values like 3.5 or numbers beyond the int range.
                    if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("id", out idElement) || !idElement.TryGetInt32(out id))
                        throw new InvalidDataException("法術缺少有效 ID。");
                    nextSpells.Add(id, e.Clone());
                }
            });
            var nextNotes = new Dictionary<int, string>();
            string notesPath = Path.Combine(folder, "quest_notes.json");
            // A missing notes file is allowed and leaves the notes empty.
            if (File.Exists(notesPath))
            {
                Read("quest_notes.json", root =>
                {
                    JsonElement entries;
                    if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("items", out entries) || entries.ValueKind != JsonValueKind.Object)
                        throw new InvalidDataException("缺少任務 items 物件。");
                    foreach (var p in entries.EnumerateObject())
                    {
                        int id; JsonElement item, entryName, noteElement, itemName;
                        // Items are read first, so each note's ID must exist in item_details. Its
                        // "name" must equal that item's name, and its note must not be blank. If
                        // the item's name is not a string, GetString throws
                        // InvalidOperationException, which Read wraps.
                        if (!int.TryParse(p.Name, out id) || !nextItems.TryGetValue(id, out item) ||
                            p.Value.ValueKind != JsonValueKind.Object || !p.Value.TryGetProperty("name", out entryName) || entryName.ValueKind != JsonValueKind.String || !item.TryGetProperty("name", out itemName) || entryName.GetString() != itemName.GetString() ||
                            !p.Value.TryGetProperty("note", out noteElement) || noteElement.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(noteElement.GetString()))
                            throw new InvalidDataException("任務道具 ID/名稱或 note 不符。");
                        nextNotes.Add(id, noteElement.GetString());
                    }
                });
            }
            // Fields change only after all three files parse, so a lookup never sees a partial
            // set.
            spells = nextSpells; questNotes = nextNotes; items = nextItems; // 只有完整成功後才替換
        }

        private void Read(string file, Action<JsonElement> parse)
        {
            try
            {
                using (var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, file))))
                    parse(doc.RootElement);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException || ex is InvalidOperationException || ex is ArgumentException)
            {
                // The file name is prefixed so the caller can tell which of the files failed.
                throw new InvalidDataException(file + " 無法載入：" + ex.Message, ex);
            }
        }

        public bool TryItem(int id, out JsonElement item) { Load(); return items.TryGetValue(id, out item); }
        public bool TrySpell(int id, out JsonElement spell) { Load(); return spells.TryGetValue(id, out spell); }
        /// <summary>
        /// An ID with no note returns an empty string rather than null.
        /// </summary>
        public string QuestNote(int id) { Load(); string note; return questNotes.TryGetValue(id, out note) ? note : ""; }
    }

    public static class ItemDetailCatalog
    {
        public static string Folder { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog", "nc"); } }
        /// <summary>
        /// The constructor reads no files, so a missing or bad catalog only shows up on the first
        /// lookup.
        /// </summary>
        private static readonly ItemDetailData data = new ItemDetailData(Folder);
        public static bool TryItem(int id, out JsonElement item) { return data.TryItem(id, out item); }
        public static bool TrySpell(int id, out JsonElement spell) { return data.TrySpell(id, out spell); }
        public static string QuestNote(int id) { return data.QuestNote(id); }
    }
}
