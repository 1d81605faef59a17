using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;

namespace GnollHackM;

/// <summary>
/// The Avalonia <see cref="ISecureStorage"/>: an encrypted key-value file below the
/// per-user data directory. The values are encrypted on disk with AES-GCM under a key
/// derived from the machine id, and the file is created readable and writable only by
/// its owner on Unix. Everything runs synchronously inside the returned task.
/// </summary>
public sealed class GHAvaloniaSecureStorage : ISecureStorage
{
	private const string FileName = "securestore.bin";

	/// <summary>"GHS1": file magic written before the nonce.</summary>
	private static readonly byte[] _fileMagic = { 0x47, 0x48, 0x53, 0x31 };

	private const int NonceSize = 12; // AesGcm.NonceByteSizes.MaxSize
	private const int TagSize = 16; // AesGcm.TagByteSizes.MaxSize

	private const int KeySize = 32; // AES-256

	/// <summary>Not secret; only combined with the machine id for key derivation.</summary>
	private static readonly byte[] _keySalt = Encoding.UTF8.GetBytes("GnollHack.Avalonia.SecureStorage.v1");
	private static readonly byte[] _keyInfo = Encoding.UTF8.GetBytes("securestore.bin");

	private readonly object _lock = new();

	/// <remarks>
	/// Loaded and decrypted on first use rather than in the constructor.
	/// </remarks>
	private Dictionary<string, string>? _values;
	private string _filePath = null!;
	private byte[]? _key;

	public Task<string?> GetAsync(string key)
	{
		// A null, empty or whitespace key throws here. Remove returns false for the same input.
		if (string.IsNullOrWhiteSpace(key))
			throw new ArgumentNullException(nameof(key));

		lock (_lock)
		{
			EnsureLoaded();
			return Task.FromResult(_values!.TryGetValue(key, out var value)
				? value
				: null);
		}
	}

	public Task SetAsync(string key, string value)
	{
		if (string.IsNullOrWhiteSpace(key))
			throw new ArgumentNullException(nameof(key));
		if (value == null)
			throw new ArgumentNullException(nameof(value));

		lock (_lock)
		{
			try
			{
				EnsureLoaded();
				bool hadPrevious = _values!.TryGetValue(key, out string? previous);
				if (hadPrevious && string.Equals(previous, value, StringComparison.Ordinal))
					return Task.CompletedTask;
				_values![key] = value;
				try
				{
					Save();
				}
				catch
				{
					// Do not leave the in-memory map ahead of the file on disk.
					if (hadPrevious)
						_values[key] = previous!;
					else
						_values.Remove(key);
					throw;
				}
				return Task.CompletedTask;
			}
			catch (Exception ex)
			{
				// A failed load or save is returned inside the task. Bad arguments above are
				// thrown synchronously instead.
				return Task.FromException(ex);
			}
		}
	}

	public bool Remove(string key)
	{
		if (string.IsNullOrWhiteSpace(key))
			return false;

		lock (_lock)
		{
			EnsureLoaded();
			if (!_values!.TryGetValue(key, out string? previous))
				return false;
			_values.Remove(key);
			try
			{
				Save();
				return true;
			}
			catch
			{
				// Do not leave the in-memory map ahead of the file on disk.
				_values[key] = previous;
				// Unlike SetAsync, Remove throws the save failure directly.
				throw;
			}
		}
	}

	public void RemoveAll()
	{
		lock (_lock)
		{
			EnsureLoaded();
			_values!.Clear();
			if (File.Exists(_filePath))
				File.Delete(_filePath);
			string temporaryPath = _filePath + ".tmp";
			if (File.Exists(temporaryPath))
				File.Delete(temporaryPath);
		}
	}

	private void EnsureLoaded()
	{
		if (_values != null)
			return;
		// The path and the key are set here rather than in the constructor. Every public member
		// except SetAsync's argument checks calls EnsureLoaded under _lock before it touches
		// _filePath or _key.
		_filePath = Path.Combine(GHAvaloniaPaths.DataDirectory, FileName);
		_key = DeriveKey();
		var values = new Dictionary<string, string>(StringComparer.Ordinal);
		bool rewrite = false;
		if (File.Exists(_filePath))
		{
			try
			{
				byte[] data = File.ReadAllBytes(_filePath);
				byte[] decrypted = ReadStore(data, out rewrite);
				try
				{
					// Copied into an ordinal dictionary, skipping null keys and values.
					var stored = JsonSerializer.Deserialize(decrypted,
						GHAvaloniaSecureStorageJsonContext.Default.SecureStoreDictionary);
					if (stored == null)
						throw new JsonException("The secure store holds no object.");
					foreach (var pair in stored)
					{
						if (pair.Key != null && pair.Value != null)
							values[pair.Key] = pair.Value;
					}
				}
				finally
				{
					// Zeroes the decrypted JSON once it has been parsed. The strings copied into
					// values are not zeroed.
					CryptographicOperations.ZeroMemory(decrypted);
				}
			}
			catch (Exception ex)
			{
				// A damaged file loses the values (the same as a missing one); it is moved
				// aside so the corruption can be examined later.
				values.Clear();
				// No rewrite after a failed read. The next SetAsync or Remove writes a new file.
				rewrite = false;
				PreserveCorruptFile(ex);
			}
		}
		_values = values;
		if (rewrite)
		{
			try
			{
				Save();
			}
			catch (Exception)
			{
				// Stays in the old layout; the next save rewrites the file anyway.
			}
		}
	}

	/// <summary>
	/// Decrypts a file in the encrypted layout; an unknown layout is rejected.
	/// </summary>
	private byte[] ReadStore(byte[] data, out bool rewrite)
	{
		rewrite = false;
		return Decrypt(data);
	}

	/// <summary>Writes the store encrypted, replacing the file.</summary>
	private void Save()
	{
		byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(_values,
			GHAvaloniaSecureStorageJsonContext.Default.SecureStoreDictionary);
		byte[] encrypted;
		try
		{
			encrypted = Encrypt(bytes);
		}
		finally
		{
			// The plaintext JSON is zeroed whether or not encryption succeeds.
			CryptographicOperations.ZeroMemory(bytes);
		}
		string? directory = Path.GetDirectoryName(_filePath);
		if (!string.IsNullOrEmpty(directory))
			Directory.CreateDirectory(directory);
		// Written at once with the owner's access rather than with umask-derived
		// permissions and then locked down. A temporary file left by a crashed save
		// is replaced rather than failing every save afterwards.
		string temporaryPath = _filePath + ".tmp";
		if (File.Exists(temporaryPath))
			File.Delete(temporaryPath);
		var options = new FileStreamOptions
		{
			Mode = FileMode.CreateNew,
			Access = FileAccess.Write,
			Share = FileShare.None,
		};
		if (!OperatingSystem.IsWindows())
			options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
		using (var stream = new FileStream(temporaryPath, options))
		{
			stream.Write(encrypted, 0, encrypted.Length);
			// Into the page cache and out to the disk both: the file is what the next
			// launch reads first.
			stream.Flush(true);
		}
		File.Move(temporaryPath, _filePath, overwrite: true);
	}

	private byte[] Encrypt(byte[] plaintext)
	{
		// The file layout is 4 magic bytes, a 12-byte nonce, a 16-byte tag and then the
		// ciphertext, which is as long as the plaintext. A 100-byte JSON therefore becomes a
		// 132-byte file.
		byte[] data = new byte[_fileMagic.Length + NonceSize + TagSize + plaintext.Length];
		Span<byte> span = data;
		_fileMagic.CopyTo(span);
		Span<byte> nonce = span.Slice(_fileMagic.Length, NonceSize);
		Span<byte> tag = span.Slice(_fileMagic.Length + NonceSize, TagSize);
		Span<byte> cipher = span.Slice(_fileMagic.Length + NonceSize + TagSize);
		// A fresh random nonce is drawn on every save. With AES-GCM, a nonce must never repeat
		// under the same key.
		RandomNumberGenerator.Fill(nonce);
		using (var aes = new AesGcm(_key!, TagSize))
			aes.Encrypt(nonce, plaintext, cipher, tag, _fileMagic);
		return data;
	}

	private byte[] Decrypt(byte[] data)
	{
		int headerSize = _fileMagic.Length + NonceSize + TagSize;
		// Anything shorter than the 32-byte header cannot hold a nonce and a tag.
		if (data == null || data.Length < headerSize)
			throw new CryptographicException("The secure store file is too short.");
		ReadOnlySpan<byte> span = data;
		if (!span.Slice(0, _fileMagic.Length).SequenceEqual(_fileMagic))
			throw new CryptographicException("The secure store file has an unknown format.");
		ReadOnlySpan<byte> nonce = span.Slice(_fileMagic.Length, NonceSize);
		ReadOnlySpan<byte> tag = span.Slice(_fileMagic.Length + NonceSize, TagSize);
		ReadOnlySpan<byte> cipher = span.Slice(headerSize);
		byte[] plaintext = new byte[cipher.Length];
		using (var aes = new AesGcm(_key!, TagSize))
			aes.Decrypt(nonce, cipher, tag, plaintext, _fileMagic);
		return plaintext;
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
			// The next save writes a fresh file over it anyway.
		}
	}

	/// <summary>
	/// An AES-256 key derived by HKDF from the machine id.
	/// </summary>
	private static byte[] DeriveKey()
	{
		// A different machine id gives a different key. The existing file then fails to decrypt,
		// and its values are lost.
		byte[] material = Encoding.UTF8.GetBytes(ReadMachineId());
		return HKDF.DeriveKey(HashAlgorithmName.SHA256, material, KeySize, _keySalt, _keyInfo);
	}

	private static string ReadMachineId()
	{
		// The systemd machine id: unique per install, stable across reboots.
		string[] candidates =
		{
			"/etc/machine-id",
			"/var/lib/dbus/machine-id",
		};
		foreach (string candidate in candidates)
		{
			try
			{
				if (!File.Exists(candidate))
					continue;
				// Trim drops the trailing newline, so the same id always derives the same key.
				string id = File.ReadAllText(candidate).Trim();
				if (id.Length > 0)
					return id;
			}
			catch (Exception)
			{
				// Try the next source.
			}
		}
		// No machine id: fall back to the host name, then to a constant.
		try
		{
			string host = Environment.MachineName;
			if (!string.IsNullOrWhiteSpace(host))
				return host;
		}
		catch (InvalidOperationException)
		{
			// The name could not be read; use the constant below.
		}
		return "GnollHack";
	}
}

/// <summary>
/// The secure store's plaintext shape before encryption: one dictionary of values by key.
/// </summary>
[JsonSerializable(typeof(Dictionary<string, string>), TypeInfoPropertyName = "SecureStoreDictionary")]
internal partial class GHAvaloniaSecureStorageJsonContext : JsonSerializerContext;
