/*
 * Keeps an ordered list of named groups, each with a collapsed flag, plus collapsed flags for the
 * built-in favorites and others sections, and stores them as JSON. The constructor picks the file
 * path and loads it, falling back to the .bak copy if the main file cannot be read. Each mutating
 * method changes the in-memory list and then calls Save, which writes the whole state. Save writes
 * only the order list, so legacy session lists read by TryLoad are not written back. Failures
 * never throw; they set LastError instead.
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Orchestratus.Core.Sessions;

/// <summary>
/// Список групп по названиям с их порядком. Сессии в группах не хранятся,
/// прежний состав групп только читается из старого файла.
/// </summary>
public sealed class GroupStore
{
	public const string FavoritesGroupId = "builtin:favorites";
	public const string OthersGroupId = "builtin:others";

	private static readonly JsonSerializerOptions Json = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		PropertyNameCaseInsensitive = true,
		WriteIndented = true,
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
	};

	private readonly string _path;
	private readonly string _backupPath;
	private readonly List<SessionGroup> _groups = [];
	private readonly List<LegacyGroup> _legacy = [];

	public GroupStore()
	{
		// A blank or whitespace-only value counts as unset. Any other value is trimmed and used as
		// the full file path.
		var overridePath = Environment.GetEnvironmentVariable("ORCHESTRATUS_GROUPS_FILE");
		_path = string.IsNullOrWhiteSpace(overridePath)
			? Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				"Orchestratus",
				"groups.json")
			: overridePath.Trim();
		_backupPath = _path + ".bak";
		Load();
	}

	public IReadOnlyList<SessionGroup> Groups => _groups;

	public IReadOnlyList<LegacyGroup> Legacy => _legacy;

	public bool FavoritesCollapsed { get; private set; }

	public bool OthersCollapsed { get; private set; }

	public string? LastError { get; private set; }

	/// <summary>
	/// Duplicates are matched case-insensitively, and a duplicate returns without saving. A
	/// 100-character title is stored as its first 80 characters.
	/// </summary>
	public void Remember(string name)
	{
		var title = SessionInfo.NormalizeTitle(name);
		if (title.Length == 0) return;
		if (title.Length > 80) title = title[..80];
		if (Find(title) is not null) return;
		_groups.Add(new SessionGroup { Name = title });
		Save();
	}

	/// <summary>
	/// Переименовывает группу. Если группа с новым именем уже была, старая убирается.
	/// </summary>
	public bool Rename(string from, string to)
	{
		// Target is cut to 80 characters before the empty check. The equality check is
		// case-sensitive, so "work" to "Work" gets past it. Find ignores case, so both lookups
		// then return the same object and only the letter case is renamed.
		var source = SessionInfo.NormalizeTitle(from);
		var target = SessionInfo.NormalizeTitle(to);
		if (target.Length > 80) target = target[..80];
		if (source.Length == 0 || target.Length == 0) return false;
		if (string.Equals(source, target, StringComparison.CurrentCulture)) return false;
		var item = Find(source);
		var exists = Find(target);
		// Renaming onto a different existing group merges the two. If the source does not exist,
		// the target is appended as a new group. Both cases still return true.
		if (exists is not null && !ReferenceEquals(exists, item))
		{
			// Старая группа исчезает, новая уже сохранила свой порядок, позицию.
			if (item is not null) _groups.Remove(item);
		}
		else if (item is not null)
		{
			item.Name = target;
		}
		else
		{
			_groups.Add(new SessionGroup { Name = target });
		}

		Save();
		return true;
	}

	public bool Forget(string name)
	{
		var item = Find(SessionInfo.NormalizeTitle(name));
		if (item is null) return false;
		_groups.Remove(item);
		Save();
		return true;
	}

	public void SetCollapsed(string name, bool collapsed)
	{
		var item = Find(SessionInfo.NormalizeTitle(name));
		// An unknown name or an unchanged flag returns without writing the file.
		if (item is null || item.Collapsed == collapsed) return;
		item.Collapsed = collapsed;
		Save();
	}

	public void SetFavoritesCollapsed(bool collapsed)
	{
		// Unlike SetCollapsed, this saves even when the value is unchanged.
		FavoritesCollapsed = collapsed;
		Save();
	}

	public void SetOthersCollapsed(bool collapsed)
	{
		OthersCollapsed = collapsed;
		Save();
	}

	public bool Move(string sourceName, string targetName, bool after)
	{
		var source = Find(SessionInfo.NormalizeTitle(sourceName));
		var target = Find(SessionInfo.NormalizeTitle(targetName));
		if (source is null || target is null || ReferenceEquals(source, target)) return false;
		// The source is removed before the target's index is read. For [A,B,C], moving A after C
		// leaves [B,C], index 1+1=2, giving [B,C,A].
		_groups.Remove(source);
		var index = _groups.IndexOf(target);
		if (after) index++;
		_groups.Insert(Math.Clamp(index, 0, _groups.Count), source);
		Save();
		return true;
	}

	public void ClearLegacy()
	{
		if (_legacy.Count == 0) return;
		_legacy.Clear();
		Save();
	}

	private SessionGroup? Find(string name)
	{
		// An empty name never matches, which keeps empty normalized input from finding a group.
		if (name.Length == 0) return null;
		return _groups.FirstOrDefault(group => string.Equals(
			group.Name,
			name,
			StringComparison.CurrentCultureIgnoreCase));
	}

	private void Load()
	{
		if (TryLoad(_path)) return;
		// The backup is only tried when the main file is missing or fails to parse. If both fail,
		// the lists stay as they were.
		if (File.Exists(_backupPath) && TryLoad(_backupPath))
			LastError = "основной файл групп не прочитан, загружена копия groups.json.bak";
	}

	private bool TryLoad(string file)
	{
		if (!File.Exists(file)) return false;
		try
		{
			var data = JsonSerializer.Deserialize<StoreFile>(File.ReadAllText(file, Encoding.UTF8), Json);
			if (data is null) return false;
			// Results are built in locals and copied into the fields only after the whole file has
			// parsed.
			var next = new List<SessionGroup>();
			var seen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
			foreach (var raw in data.Order ?? [])
			{
				var name = SessionInfo.NormalizeTitle(raw.Name);
				if (name.Length == 0 || !seen.Add(name)) continue;
				next.Add(new SessionGroup { Name = name, Collapsed = raw.Collapsed });
			}

			var legacy = new List<LegacyGroup>();
			// Legacy group names not already in the order list are appended after it. A legacy
			// entry with sessions is collected even when its name is already in the order list.
			foreach (var raw in data.Groups ?? [])
			{
				var name = SessionInfo.NormalizeTitle(raw.Name);
				if (name.Length == 0) continue;
				if (seen.Add(name)) next.Add(new SessionGroup { Name = name, Collapsed = raw.Collapsed });
				// Blank ids are dropped, and the rest are mapped through SessionKeys.Key and
				// de-duplicated ordinally.
				var ids = (raw.Sessions ?? [])
					.Where(id => !string.IsNullOrWhiteSpace(id))
					.Select(SessionKeys.Key)
					.Distinct(StringComparer.Ordinal)
					.ToList();
				if (ids.Count > 0) legacy.Add(new LegacyGroup { Name = name, Sessions = ids });
			}

			_groups.Clear();
			_groups.AddRange(next);
			_legacy.Clear();
			_legacy.AddRange(legacy);
			FavoritesCollapsed = data.FavoritesCollapsed;
			OthersCollapsed = data.OthersCollapsed;
			return true;
		}
		catch (Exception ex)
		{
			LastError = "файл групп не прочитан: " + ex.Message;
			return false;
		}
	}

	private void Save()
	{
		try
		{
			var data = new StoreFile
			{
				FavoritesCollapsed = FavoritesCollapsed,
				OthersCollapsed = OthersCollapsed,
				Order = _groups.Select(group => new OrderData
				{
					Name = group.Name,
					Collapsed = group.Collapsed
				}).ToList()
			};
			var dir = Path.GetDirectoryName(_path);
			if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
			var temp = _path + ".tmp";
			// Writing to a temp file first means a failed write leaves the existing main file
			// untouched.
			File.WriteAllText(temp, JsonSerializer.Serialize(data, Json), new UTF8Encoding(false));
			// The old main file is copied to .bak before being replaced, so the backup holds the
			// previous state. A failed copy does not stop the save.
			try { if (File.Exists(_path)) File.Copy(_path, _backupPath, overwrite: true); }
			catch (Exception) { /* резервная копия не обязательна */ }
			File.Move(temp, _path, overwrite: true);
			LastError = null;
		}
		catch (Exception ex)
		{
			LastError = "порядок групп не сохранился: " + ex.Message;
		}
	}

	private sealed class StoreFile
	{
		public bool FavoritesCollapsed { get; set; }
		public bool OthersCollapsed { get; set; }
		public List<OrderData>? Order { get; set; } = [];
		public List<LegacyData>? Groups { get; set; }
		/// <summary>
		/// This is written on every save but is not checked when loading.
		/// </summary>
		public int Version { get; set; } = 2;
	}

	private sealed class OrderData
	{
		public string Name { get; set; } = "";
		public bool Collapsed { get; set; }
	}

	private sealed class LegacyData
	{
		public string Id { get; set; } = "";
		public string Name { get; set; } = "";
		public bool Collapsed { get; set; }
		public List<string>? Sessions { get; set; } = [];
	}
}
