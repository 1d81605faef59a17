using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Microsoft.Maui.Storage;

namespace GnollHackM;

/// <summary>
/// The Avalonia <see cref="IPreferences"/>. It keeps the values in a JSON file below
/// the per-user data directory. <see cref="Get{T}"/> receives a default of the
/// requested type and converts the stored value to that type.
/// Writes are coalesced and flushed off the calling thread by a timer; the file is
/// also flushed when the process exits.
/// </summary>
public sealed class GHAvaloniaPreferences : IPreferences
{
	private const string FileName = "preferences.json";

	/// <summary>How long a run of writes is coalesced before the file is written.</summary>
	private const int FlushDelayMilliseconds = 400;

	/// <summary>How long a failed flush waits before it is tried again.</summary>
	private const int RetryDelayMilliseconds = 5000;

	/// <summary>
	/// Types accepted by <see cref="Set{T}"/>.
	/// </summary>
	private static readonly Type[] _supportedTypes =
	{
		typeof(string),
		typeof(int),
		typeof(bool),
		typeof(long),
		typeof(double),
		typeof(float),
		typeof(DateTime),
		typeof(DateTimeOffset)
	};

	private readonly string _filePath;

	/// <remarks>
	/// File IO runs outside <see cref="_lock"/>; the snapshot of the dictionary is
	/// serialised under it. <see cref="_flushLock"/> keeps two flushes from racing on
	/// the temporary file.
	/// </remarks>
	private readonly object _lock = new();
	private readonly object _flushLock = new();
	private readonly Timer _flushTimer;
	private readonly Dictionary<string, Dictionary<string, string>> _preferences =
		new(StringComparer.Ordinal);
	private bool _dirty;

	public GHAvaloniaPreferences()
	{
		_filePath = Path.Combine(GHAvaloniaPaths.DataDirectory, FileName);
		Load();
		// Created stopped, with an infinite due time. Only MarkDirty and a failed Flush arm it, so
		// an unchanged store never writes the file.
		_flushTimer = new Timer(OnFlushTimer, null, Timeout.Infinite, Timeout.Infinite);
		AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
	}

	/// <inheritdoc />
	public bool ContainsKey(string key, string? sharedName = null)
	{
		lock (_lock)
			return _preferences.TryGetValue(CleanSharedName(sharedName), out var store) &&
				store.ContainsKey(key);
	}

	/// <inheritdoc />
	public void Remove(string key, string? sharedName = null)
	{
		lock (_lock)
		{
			if (_preferences.TryGetValue(CleanSharedName(sharedName), out var store) &&
				store.Remove(key))
				MarkDirty();
		}
	}

	/// <inheritdoc />
	public void Clear(string? sharedName = null)
	{
		lock (_lock)
		{
			if (_preferences.TryGetValue(CleanSharedName(sharedName), out var store) &&
				store.Count > 0)
			{
				store.Clear();
				MarkDirty();
			}
		}
	}

	/// <inheritdoc />
	public T Get<T>(string key, T defaultValue, string? sharedName = null)
	{
		lock (_lock)
		{
			if (!_preferences.TryGetValue(CleanSharedName(sharedName), out var store) ||
				!store.TryGetValue(key, out var stored) || stored == null)
				return defaultValue;

			// A DateTime is read as binary ticks first, then as invariant text; a
			// DateTimeOffset as invariant text. Anything else falls through to
			// Convert.ChangeType.
			if (defaultValue is DateTime &&
				long.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture,
					out var ticks))
				return (T)(object)DateTime.FromBinary(ticks);

			// Set writes the "O" form. RoundtripKind keeps that form's Kind (Utc, Local or
			// Unspecified) on the way back.
			if (defaultValue is DateTime &&
				DateTime.TryParse(stored, CultureInfo.InvariantCulture,
					DateTimeStyles.RoundtripKind, out var date))
				return (T)(object)date;

			if (defaultValue is DateTimeOffset &&
				DateTimeOffset.TryParse(stored, CultureInfo.InvariantCulture,
					DateTimeStyles.None, out var offset))
				return (T)(object)offset;

			try
			{
				// A stored text that does not convert gives back the default. For example, "abc"
				// read with an int default throws FormatException and returns defaultValue.
				return (T)Convert.ChangeType(stored, typeof(T), CultureInfo.InvariantCulture);
			}
			catch (Exception ex) when (ex is FormatException
				or InvalidCastException or OverflowException)
			{
				return defaultValue;
			}
		}
	}

	/// <inheritdoc />
	public void Set<T>(string key, T value, string? sharedName = null)
	{
		CheckIsSupportedType<T>();

		// The invariant form is what round-trips for every supported type.
		string stored = value switch
		{
			DateTime date => date.ToString("O", CultureInfo.InvariantCulture),
			DateTimeOffset offset => offset.ToString("O", CultureInfo.InvariantCulture),
			_ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
		};
		lock (_lock)
		{
			var store = GetStore(CleanSharedName(sharedName));
			// Setting an equal value neither marks the store dirty nor writes the file.
			if (store.TryGetValue(key, out var previous) &&
				string.Equals(previous, stored, StringComparison.Ordinal))
				return;
			store[key] = stored;
			MarkDirty();
		}
	}

	/// <summary>
	/// Writes any coalesced preference values to disk right away, from the calling
	/// thread. It is what the end of the process calls; every access to the file is
	/// serialised, so it is safe to call at any time.
	/// </summary>
	public void Flush()
	{
		lock (_flushLock)
		{
			byte[] bytes;
			// The locks are always taken in this order, _flushLock and then _lock. No path takes
			// _flushLock while it holds _lock.
			lock (_lock)
			{
				if (!_dirty)
					return;
				bytes = JsonSerializer.SerializeToUtf8Bytes(
					_preferences, GHAvaloniaPreferencesJsonContext.Default.PreferencesDictionary);
				// Cleared under _lock, together with taking the snapshot. A Set made during the
				// file write marks the store dirty again and schedules another flush, so that
				// write is not lost.
				_dirty = false;
			}
			try
			{
				WriteAtomically(bytes);
			}
			catch (Exception)
			{
				// Try again later.
				lock (_lock)
				{
					_dirty = true;
					// The retry waits 5000 ms. A Set that comes sooner re-arms the timer to 400
					// ms.
					_flushTimer.Change(RetryDelayMilliseconds, Timeout.Infinite);
				}
			}
		}
	}

	private void MarkDirty()
	{
		_dirty = true;
		// Each call moves the due time out again. A burst of writes less than 400 ms apart
		// therefore ends in one flush, 400 ms after the last write.
		_flushTimer.Change(FlushDelayMilliseconds, Timeout.Infinite);
	}

	private void OnFlushTimer(object? state)
	{
		try
		{
			Flush();
		}
		catch (Exception)
		{
			// Flush already retries; a timer callback must not let an exception escape.
		}
	}

	private void OnProcessExit(object? sender, EventArgs e)
	{
		try
		{
			Flush();
		}
		catch (Exception)
		{
			// The process is ending anyway.
		}
	}

	private void WriteAtomically(byte[] bytes)
	{
		string? directory = Path.GetDirectoryName(_filePath);
		if (!string.IsNullOrEmpty(directory))
			Directory.CreateDirectory(directory);

		string temporaryPath = _filePath + ".tmp";
		// FileMode.Create truncates a .tmp file left behind by an interrupted write.
		using (var stream = new FileStream(temporaryPath, FileMode.Create,
			FileAccess.Write, FileShare.None))
		{
			stream.Write(bytes, 0, bytes.Length);
			// Into the page cache and out to the disk both: the file is what the
			// next launch of the process reads first.
			stream.Flush(true);
		}
		// The temporary file is complete and on disk before this replace. A crash leaves the old
		// file or the new one, never a half-written preferences.json.
		File.Move(temporaryPath, _filePath, overwrite: true);
	}

	private void Load()
	{
		if (!File.Exists(_filePath))
			return;

		try
		{
			byte[] bytes = File.ReadAllBytes(_filePath);
			var stored = JsonSerializer.Deserialize(bytes,
				GHAvaloniaPreferencesJsonContext.Default.PreferencesDictionary);
			if (stored == null)
				throw new JsonException("The preferences file holds no object.");
			// Copied into ordinal dictionaries, skipping null keys and values.
			foreach (var shared in stored)
			{
				if (shared.Key == null || shared.Value == null)
					continue;
				var values = new Dictionary<string, string>(StringComparer.Ordinal);
				foreach (var pair in shared.Value)
				{
					if (pair.Key != null && pair.Value != null)
						values[pair.Key] = pair.Value;
				}
				_preferences[shared.Key] = values;
			}
		}
		catch (Exception ex)
		{
			// A damaged file loses its settings (the same as a missing one); it is moved
			// aside so the corruption can be examined.
			_preferences.Clear();
			PreserveCorruptFile(ex);
		}
	}

	private void PreserveCorruptFile(Exception reason)
	{
		string backupPath = _filePath + ".corrupt";
		try
		{
			File.Move(_filePath, backupPath, overwrite: true);
		}
		catch (Exception)
		{
			// The next flush writes a fresh file over it anyway.
		}
	}

	/// <summary>The values stored under a shared name, created when there are none yet.
	/// Called under <see cref="_lock"/>.</summary>
	private Dictionary<string, string> GetStore(string sharedName)
	{
		if (!_preferences.TryGetValue(sharedName, out var store))
		{
			store = new Dictionary<string, string>(StringComparer.Ordinal);
			_preferences[sharedName] = store;
		}
		return store;
	}

	private static void CheckIsSupportedType<T>()
	{
		Type type = typeof(T);
		// The match is on the exact type, so int? or an enum is rejected even though int is
		// accepted.
		if (Array.IndexOf(_supportedTypes, type) < 0)
			throw new NotSupportedException($"Preferences using '{type}' type is not supported");
	}

	/// <summary>
	/// Null and "" both name the same default store.
	/// </summary>
	private static string CleanSharedName(string? sharedName) =>
		string.IsNullOrEmpty(sharedName) ? string.Empty : sharedName!;
}

/// <summary>
/// The preference file's shape: a dictionary per shared name holding the stored
/// values in their invariant string form.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(Dictionary<string, Dictionary<string, string>>), TypeInfoPropertyName = "PreferencesDictionary")]
internal partial class GHAvaloniaPreferencesJsonContext : JsonSerializerContext;
