using System.Text.Json;
using PrisaVel.Core.Models;

namespace PrisaVel.Core.Subscriptions;

/// <summary>Всё, что хранит приложение: подписки, их серверы и настройки.</summary>
public sealed class VaultData
{
    public List<Subscription>  Subscriptions { get; set; } = new();
    public List<ServerProfile> Servers       { get; set; } = new();
    public AppSettings         Settings      { get; set; } = new();
}

/// <summary>Хранилище в JSON-файле: читается при создании, если файл есть; пишется в Save().</summary>
public sealed class VaultStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly string _path;

    public VaultData Data { get; }

    /// <summary>Событие: хранилище сохранено (подписки, серверы или настройки изменились).</summary>
    public event Action? Saved;

    public VaultStore(string path)
    {
        _path = path;
        // A file holding JSON null yields a fresh VaultData; malformed JSON throws from the
        // constructor.
        Data  = File.Exists(path)
            ? JsonSerializer.Deserialize<VaultData>(File.ReadAllText(path), Options) ?? new VaultData()
            : new VaultData();
    }

    public void Save()
    {
        File.WriteAllText(_path, JsonSerializer.Serialize(Data, Options));
        // Raised only after the write succeeds; ShellViewModel rebuilds its groups on it.
        Saved?.Invoke();
    }
}
