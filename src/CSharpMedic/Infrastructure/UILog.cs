namespace CSharpMedic.Infrastructure;

/// <summary>
/// Вид строки журнала: главное окно выбирает по нему цвет.
/// </summary>
public enum UILogKind { Iteration, AIStatus, AITime, Info, Warning, DiffRemoved, DiffAdded }

/// <summary>
/// Журнал, который показывает главное окно. Каждый метод поднимает одно событие
/// <see cref="MessageLogged"/> с текстом и видом строки; окно подписано на него.
/// Событие может прийти с любого потока.
/// </summary>
public static class UILog
{
    public static event Action<string, UILogKind>? MessageLogged;

    public static void Iteration(string message) => Write(message, UILogKind.Iteration);
    public static void AIStatus(string message) => Write(message, UILogKind.AIStatus);
    public static void AITime(string message) => Write(message, UILogKind.AITime);
    public static void Info(string message) => Write(message, UILogKind.Info);
    public static void Warning(string message) => Write(message, UILogKind.Warning);
    public static void DiffRemoved(string message) => Write(message, UILogKind.DiffRemoved);
    public static void DiffAdded(string message) => Write(message, UILogKind.DiffAdded);

    private static void Write(string message, UILogKind kind) => MessageLogged?.Invoke(message, kind);
}
